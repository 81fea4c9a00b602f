using System.Collections.Generic;
using System.Linq;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>One rejected admission presented for supplemental review. The original evidence remains read-only; the typed
/// challenge and reason are separate inputs bound to the inspected revision.</summary>
public sealed class SpecificationIntakeDecisionReview : SpecificationViewForm
{
    /// <summary>
    /// Starts empty so CanReconsider is false until a reason is typed.
    /// </summary>
    private string _reason = "";
    public SpecificationIntakeDecisionReview(SpecificationIntakeDecisionView original, DesignRevisionHash revision)
    {
        Original = original;
        Revision = revision;
    }
    public SpecificationIntakeDecisionView Original { get; }
    public DesignRevisionHash Revision { get; }
    /// <summary>
    /// CanReconsider depends on Reason, so its change is raised too or bound controls would not
    /// refresh.
    /// </summary>
    public string Reason { get => _reason; set { Set(ref _reason, value); Changed(nameof(CanReconsider)); } }
    /// <summary>
    /// Only rejected decisions qualify, with a non-blank reason of at most 2000 characters.
    /// </summary>
    public bool CanReconsider => Original.IsRejected && !string.IsNullOrWhiteSpace(Reason) && Reason.Length <= 2000;
    /// <summary>Every prior mechanical decision, rejected or not. Accepted records are retained for audit context but remain
    /// non-reconsidered and cannot be locally chosen.</summary>
    public static IReadOnlyList<SpecificationIntakeDecisionReview> Create(SpecificationSnapshot snapshot)
        => (SpecificationIntakeDecisions.Read(snapshot)?.Inspect(snapshot) ?? System.Array.Empty<SpecificationIntakeDecisionView>())
            .Select(item => new SpecificationIntakeDecisionReview(item, snapshot.RevisionHash)).ToArray();
}
