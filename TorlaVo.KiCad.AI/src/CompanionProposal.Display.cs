using System.Linq;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Display lines of a proposal in the Changes list, all derived from its design change.
/// </summary>
public sealed partial record CompanionProposal
{
    /// <summary>The operation and the component it edits.</summary>
    public string Title => $"{Design.Operation.Kind} · {Design.Operation.Reference}";

    /// <summary>A proposal carries one design operation.</summary>
    public int ActionCount => Design.Operation is null ? 0 : 1;

    public string Summary => Design.Description;

    /// <summary>
    /// Error and warning counts before and after the change, followed by the findings the change
    /// introduces (those not already present before it).
    /// </summary>
    public string RiskHighlights
    {
        get
        {
            var before = Design.BeforeAnalysis.Findings.Select(f => (f.RuleId, f.Description)).ToHashSet();
            var introduced = Design.AfterAnalysis.Findings
                .Where(f => !f.IsExcluded && f.Severity is "Error" or "Warning" && !before.Contains((f.RuleId, f.Description)))
                .Select(f => f.Severity + ": " + f.Description);
            return string.Join("\n", introduced.Prepend(
                $"Errors {Design.BeforeAnalysis.ErrorCount} → {Design.AfterAnalysis.ErrorCount} · warnings {Design.BeforeAnalysis.WarningCount} → {Design.AfterAnalysis.WarningCount}"));
        }
    }
}
