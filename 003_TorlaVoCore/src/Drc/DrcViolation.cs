using TorlaVo.Core.Model;

namespace TorlaVo.Core.Drc;

/// <summary>
/// One design-rule finding: the rule, its severity, a description and the board items involved.
/// ViolationId is stable for the same rule and items, so findings can be matched between runs.
/// </summary>
public sealed record DrcViolation(
    string RuleId,
    DrcSeverity Severity,
    string Description,
    IReadOnlyList<BoardItem> Items,
    bool IsExcluded = false)
{
    public string ViolationId { get; } =
        $"{RuleId}:{string.Join(",", Items.Select(i => i.Id.ToString("N")).Order(StringComparer.Ordinal))}";
}

/// <summary>The findings of one DRC run.</summary>
public sealed record DrcResult(List<DrcViolation> Violations)
{
    /// <summary>Error-severity findings not excluded by the user.</summary>
    public int ErrorCount => Violations.Count(v => !v.IsExcluded && v.Severity == DrcSeverity.Error);
}

/// <summary>A design rule: its id, default severity and check.</summary>
public interface IDrcRule
{
    string Id { get; }
    DrcSeverity DefaultSeverity { get; }
    List<DrcViolation> Check(Board board, DrcSettings settings);
}
