using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorlaVo.Core.Power.Selection;

/// <summary>Proposes regulator parts that meet a specification.</summary>
public interface IRegulatorCandidateSource
{
    /// <summary>
    /// Cancellable asynchronous lookup that returns its proposals as a read-only list.
    /// </summary>
    Task<IReadOnlyList<RegulatorCandidate>> ProposeAsync(RegulatorSpec spec, CancellationToken cancellationToken);
}
