using System.Threading;
using System.Threading.Tasks;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Power.Materialization;

/// <summary>Resolves a schematic symbol for a chosen regulator.</summary>
public interface IRegulatorSymbolSource
{
    /// <summary>
    /// Asynchronous lookup; the token lets callers cancel a slow symbol resolution.
    /// </summary>
    Task<ResolvedSymbol> ResolveAsync(SymbolRequest request, CancellationToken cancellationToken);
}
