namespace TorlaVo.Core.DesignQuality;

/// <summary>A protected-readability violation found on one sheet.</summary>
public sealed record SchematicProtectedReadabilityFinding(string SheetName, QualityViolation Violation);

/// <summary>A protected-readability rule that was suppressed on one sheet without authority.</summary>
public sealed record SchematicProtectedReadabilitySuppression(string SheetName, QualityRuleSuppression Suppression);

/// <summary>
/// The protected-readability run over a schematic's sheets: the sheets read, each rule's result per
/// sheet, the violations found and the unauthorized suppressions. Clean when nothing was found or
/// suppressed and every rule ran (executed, passed, not applicable or left unevaluated).
/// </summary>
public sealed record SchematicProtectedReadabilityEvaluation(
    IReadOnlyList<string> SheetNames,
    IReadOnlyList<SchematicQualityRuleResult> Results,
    IReadOnlyList<SchematicProtectedReadabilityFinding> Findings,
    IReadOnlyList<SchematicProtectedReadabilitySuppression> Suppressions)
{
    public bool IsClean =>
        Findings.Count == 0 &&
        Suppressions.Count == 0 &&
        Results.All(result => result.Status is SchematicQualityRuleExecutionStatus.Executed
            or SchematicQualityRuleExecutionStatus.Passed
            or SchematicQualityRuleExecutionStatus.NotApplicable
            or SchematicQualityRuleExecutionStatus.Unevaluated);
}
