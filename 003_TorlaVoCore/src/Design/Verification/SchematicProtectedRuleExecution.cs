using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Verification;

/// <summary>Why a protected rule applied to a sheet, by evidence code.</summary>
public sealed record SchematicProtectedRuleApplicabilityEvidence(string SchemaVersion, string RuleId, string EvidenceCode);

/// <summary>One finding of a protected schematic rule as recorded in verification evidence.</summary>
public sealed record SchematicProtectedRuleFindingEvidence(
    string SchemaVersion,
    string ViolationId,
    string Description,
    string Severity,
    string Category,
    long X,
    long Y,
    decimal Penalty,
    IReadOnlyList<string> ItemIds,
    bool IsScoreExempt,
    bool IsExcluded,
    bool IsLocallyWaived,
    string? WaiverReason,
    string Confidence)
{
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<string> ItemIds { get; init; } = ItemIds;
}

/// <summary>How one protected rule ran on one sheet: status, findings, suppression, applicability and diagnostics.</summary>
public sealed record SchematicProtectedRuleExecutionResult(
    string SchemaVersion,
    string SheetName,
    string RuleId,
    string Status,
    IReadOnlyList<SchematicProtectedRuleFindingEvidence> Findings,
    VerificationRuleSuppression? Suppression,
    SchematicProtectedRuleApplicabilityEvidence? ApplicabilityEvidence,
    string? DiagnosticCode,
    string? DiagnosticType)
{
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "violationId")]
    public IReadOnlyList<SchematicProtectedRuleFindingEvidence> Findings { get; init; } = Findings;
}

/// <summary>Every protected rule run over the listed sheets, from one evaluator source and version.</summary>
public sealed record SchematicProtectedRuleExecutionCensus(
    string SchemaVersion,
    string SourceId,
    string SourceVersion,
    IReadOnlyList<string> SheetNames,
    IReadOnlyList<SchematicProtectedRuleExecutionResult> Results)
{
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<string> SheetNames { get; init; } = SheetNames;

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<SchematicProtectedRuleExecutionResult> Results { get; init; } = Results;

    /// <summary>Every rule ran (passed or did not apply) with no finding and no suppression.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsClean => Results.Count > 0 && Results.All(result =>
        result.Status is "pass" or "not-applicable" && result.Findings.Count == 0 && result.Suppression is null);
}
