/*
 * Defines the mandatory checker roster for each design workflow stage and checks a trace graph's
 * verifier obligations against it. CreateCatalog builds one policy per stage, and only the
 * schematic policy version and its DQA checker version come from the caller; CreateCurrent passes
 * v3 for both. ValidateTraceGraph compares each stage's mandatory checkers in the current catalog
 * with the obligations declared for that stage. It reports missing, extra or duplicated checkers,
 * version mismatches and wrong policy bindings in a fixed order. CreateCompositeForStage runs that
 * validation and builds a verifier only when the requested stage has no findings. The two
 * projection classes turn design-quality results into verification records with fixed string
 * codes.
 */
using System.Text.Json;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.AI.Design.Verification;

/// <summary>
/// Holds the sorted findings from ValidateTraceGraph, copied on construction; IsComplete is true
/// only when there are no findings at all.
/// </summary>
public sealed class MandatoryStagePolicyValidation
{
    internal MandatoryStagePolicyValidation(IReadOnlyList<MandatoryStagePolicyFinding> findings) => Findings = Array.AsReadOnly(findings.ToArray());
    public IReadOnlyList<MandatoryStagePolicyFinding> Findings { get; }
    public bool IsComplete => Findings.Count == 0;
}

public static class MandatoryStageVerificationPolicies
{
    public const string MissingCheckerFindingCode = "mandatory-stage-checker-missing";
    public const string UnexpectedCheckerFindingCode = "mandatory-stage-checker-unexpected";
    public const string CheckerVersionFindingCode = "mandatory-stage-checker-version-mismatch";
    public const string PolicyIdentityFindingCode = "mandatory-stage-policy-identity-mismatch";
    public const string CheckerVersion = "v1";
    public const string PolicyVersion = "v1";
    public const string SchematicDqaCheckerVersion = "v3";
    public const string SchematicStagePolicyVersion = "v3";

    /// <summary>
    /// The order of this array sets which stages ValidateTraceGraph checks and how its findings are
    /// sorted; each entry has a matching Policy entry in CreateCatalog.
    /// </summary>
    private static readonly string[] Stages = ["requirements", "architecture", "pin-allocation", "components", "assets", "schematic", "board-setup", "placement", "routing", "production-release"];
    /// <summary>
    /// Each call returns a new read-only wrapper over the same array, so callers cannot change
    /// Stages through it.
    /// </summary>
    public static IReadOnlyList<string> RequiredStages => Array.AsReadOnly(Stages);

    /// <summary>
    /// CreateV1 and CreateV2 differ only in the schematic policy version and the schematic DQA
    /// checker version; every other stage policy and checker stays at v1.
    /// </summary>
    public static VerificationPolicyCatalog CreateV1() => CreateCatalog("v1", "v1");
    public static VerificationPolicyCatalog CreateV2() => CreateCatalog("v2", "v2");

    public static VerificationPolicyCatalog CreateCurrent() => CreateCatalog(SchematicStagePolicyVersion, SchematicDqaCheckerVersion);

    /// <summary>
    /// Builds ten stage policies in the same order as Stages. torlavo.generation-mode is listed
    /// under both schematic and board-setup, so it must be declared for, and is validated
    /// separately in, each of those stages.
    /// </summary>
    private static VerificationPolicyCatalog CreateCatalog(string schematicPolicyVersion, string schematicDqaCheckerVersion) => new([
        Policy("requirements", Mandatory("torlavo.requirements-contract", "v1")),
        Policy("architecture", Mandatory("torlavo.architecture-contract", "v1")),
        Policy("pin-allocation", Mandatory("torlavo.grounded-pinmux", "v1")),
        Policy("components", Mandatory("torlavo.grounded-components", "v1")),
        Policy("assets", Mandatory("torlavo.grounded-assets", "v1")),
        Policy("schematic", schematicPolicyVersion,
            Mandatory("torlavo.grounded-materialization", "v1"), Mandatory("torlavo.hierarchy-erc", "v1"),
            Mandatory("torlavo.schematic-dqa", schematicDqaCheckerVersion),
            Mandatory("torlavo.generation-mode", "v1")),
        Policy("board-setup", Mandatory("torlavo.cross-reference", "v1"), Mandatory("torlavo.board-setup", "v1"),
            Mandatory("torlavo.generation-mode", "v1")),
        Policy("placement", Mandatory("torlavo.placement-constraints", "v1")),
        Policy("routing", Mandatory("torlavo.drc", "v1"), Mandatory("torlavo.connectivity", "v1")),
        Policy("production-release", Mandatory("kicad.production-oracle", "v1"), Mandatory("torlavo.artifacts", "v1"))]);

    /// <summary>
    /// Always validates against CreateCurrent, never against a catalog chosen by the caller. For
    /// each stage it selects the obligations whose ApplicableStages contains that stage under
    /// ordinal comparison, so an obligation listing two stages is checked in both.
    /// </summary>
    public static MandatoryStagePolicyValidation ValidateTraceGraph(TorlaVo.Core.Design.Traceability.TraceGraph traceGraph)
    {
        ArgumentNullException.ThrowIfNull(traceGraph);
        var catalog = CreateCurrent();
        var findings = new List<MandatoryStagePolicyFinding>();
        foreach (var stage in Stages)
        {
            var policy = catalog.GetRequiredForStage(stage);
            var expected = policy.Checkers.Where(checker => checker.IsMandatory).ToArray();
            var actual = traceGraph.VerifierObligations.Where(obligation => obligation.ApplicableStages.Contains(
                stage, StringComparer.Ordinal)).ToArray();
            var expectedIds = expected.Select(checker => checker.CheckerId).ToHashSet(StringComparer.Ordinal);
            // A mandatory checker with no obligation of the same VerifierId yields one missing
            // finding, and its version and binding are not examined.
            findings.AddRange(expected.Where(checker => !actual.Any(obligation =>
                string.Equals(obligation.VerifierId, checker.CheckerId, StringComparison.Ordinal)))
                .Select(checker => Finding(stage, MissingCheckerFindingCode, checker.CheckerId,
                    $"Mandatory checker '{checker.CheckerId}' is absent from the trace graph.")));
            // Grouping by VerifierId gives at most one unexpected finding per id, either because
            // the id is not in the policy or because it appears two or more times; for example,
            // two torlavo.drc obligations for routing give a single "declared more than once"
            // finding.
            findings.AddRange(actual.GroupBy(obligation => obligation.VerifierId, StringComparer.Ordinal)
                .Where(group => !expectedIds.Contains(group.Key) || group.Count() != 1)
                .Select(group => Finding(stage, UnexpectedCheckerFindingCode, group.Key,
                    expectedIds.Contains(group.Key)
                        ? $"Mandatory checker '{group.Key}' is declared more than once."
                        : $"Checker '{group.Key}' is not part of the exact mandatory stage policy.")));
            foreach (var checker in expected)
            {
                var obligations = actual.Where(candidate => string.Equals(
                    candidate.VerifierId, checker.CheckerId, StringComparison.Ordinal)).ToArray();
                // Skips checkers already reported as missing (0 obligations) or duplicated (2 or
                // more), so version and binding findings appear only for a checker with exactly
                // one obligation.
                if (obligations.Length != 1)
                    continue;
                var obligation = obligations[0];
                // The version and binding checks are independent, so a single obligation can
                // produce both findings.
                if (!string.Equals(obligation.VerifierVersion, checker.CheckerVersion, StringComparison.Ordinal))
                    findings.Add(Finding(stage, CheckerVersionFindingCode, checker.CheckerId,
                        $"Checker '{checker.CheckerId}' requires version '{checker.CheckerVersion}'."));
                // The binding must match both the policy id and the policy version. For the
                // schematic stage the current id is "torlavo.schematic-gate" and the version is
                // "v3". Every other stage uses "v1".
                if (!string.Equals(obligation.PolicyId, policy.PolicyId, StringComparison.Ordinal)
                    || !string.Equals(obligation.PolicyVersion, policy.PolicyVersion, StringComparison.Ordinal))
                    findings.Add(Finding(stage, PolicyIdentityFindingCode, checker.CheckerId,
                        $"Checker '{checker.CheckerId}' is not bound to policy '{policy.PolicyId}' version '{policy.PolicyVersion}'."));
            }
        }
        // Sorting by the stage's position in Stages, then by checker id, then by code makes the
        // output independent of the order of obligations in the graph.
        return new MandatoryStagePolicyValidation(findings.OrderBy(finding =>
            Array.IndexOf(Stages, finding.Stage)).ThenBy(finding => finding.CheckerId, StringComparer.Ordinal)
            .ThenBy(finding => finding.Code, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Validates the whole trace graph but keeps only the findings for the requested stage, so
    /// problems in other stages do not block this one. A stage outside Stages gets no findings here
    /// and goes straight to GetRequiredForStage.
    /// </summary>
    public static CompositeStageVerifier CreateCompositeForStage(
        TorlaVo.Core.Design.Contracts.DesignRevisionRoot revision, string stage,
        IEnumerable<IDesignVerificationAdapter> adapters)
    {
        ArgumentNullException.ThrowIfNull(revision);
        ArgumentNullException.ThrowIfNull(adapters);
        var findings = ValidateTraceGraph(revision.TraceGraph).Findings
            .Where(finding => string.Equals(finding.Stage, stage, StringComparison.Ordinal)).ToArray();
        if (findings.Length != 0)
            throw new InvalidOperationException($"Stage '{stage}' trace roster does not match the mandatory policy: {string.Join(", ", findings.Select(finding => $"{finding.Code}:{finding.CheckerId ?? "stage"}"))}");
        // Uses a fresh CreateCurrent catalog, the same one ValidateTraceGraph checked the roster
        // against.
        return new CompositeStageVerifier(CreateCurrent().GetRequiredForStage(stage), adapters);
    }

    /// <summary>
    /// Every requirement built here is mandatory, and ValidateTraceGraph uses IsMandatory to pick
    /// the expected checkers.
    /// </summary>
    private static VerificationCheckerRequirement Mandatory(
        string checkerId, string checkerVersion = CheckerVersion) => new(checkerId, checkerVersion, true);

    /// <summary>
    /// The policy id is derived from the stage, so "routing" becomes "torlavo.routing-gate". This
    /// overload fixes the version at PolicyVersion ("v1").
    /// </summary>
    private static VerificationPolicyDefinition Policy(string stage, params VerificationCheckerRequirement[] checkers) =>
        new("torlavo." + stage + "-gate", PolicyVersion, stage, checkers);

    /// <summary>
    /// Derives the same id as the other overload; only the schematic stage calls this one, so its
    /// version can come from CreateCatalog.
    /// </summary>
    private static VerificationPolicyDefinition Policy(
        string stage, string policyVersion, params VerificationCheckerRequirement[] checkers) =>
        new("torlavo." + stage + "-gate", policyVersion, stage, checkers);

    private static MandatoryStagePolicyFinding Finding(
        string stage, string code, string checkerId, string message) => new(stage, code, checkerId, message);
}

/// <summary>
/// Maps a quality-rule suppression onto the verification record by turning enum values into fixed
/// lowercase hyphenated strings; an enum value without a mapping throws ArgumentOutOfRangeException
/// instead of producing a default string.
/// </summary>
internal static class QualityRuleSuppressionProjection
{
    internal static TorlaVo.Core.Design.Verification.VerificationRuleSuppression Project(
        TorlaVo.Core.DesignQuality.QualityRuleSuppression suppression,
        string? sheetName = null)
    {
        ArgumentNullException.ThrowIfNull(suppression);
        return new(suppression.RuleId, Kind(suppression.Kind), Source(suppression.Source), sheetName);
    }

    /// <summary>
    /// Only EffectiveIgnore has a string, and any other kind throws.
    /// </summary>
    private static string Kind(TorlaVo.Core.DesignQuality.QualityRuleSuppressionKind kind)
    {
        if (kind == TorlaVo.Core.DesignQuality.QualityRuleSuppressionKind.EffectiveIgnore) return "effective-ignore";
        throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown quality-rule suppression kind.");
    }

    private static string Source(TorlaVo.Core.DesignQuality.QualityRuleSuppressionSource source) => source switch
    {
        TorlaVo.Core.DesignQuality.QualityRuleSuppressionSource.RuleDefault => "rule-default",
        TorlaVo.Core.DesignQuality.QualityRuleSuppressionSource.ProfileOverride => "profile-override",
        TorlaVo.Core.DesignQuality.QualityRuleSuppressionSource.ConfidenceCeiling => "confidence-ceiling",
        TorlaVo.Core.DesignQuality.QualityRuleSuppressionSource.UserOverride => "user-override",
        _ => throw new ArgumentOutOfRangeException(nameof(source), source, "Unknown quality-rule suppression source.")
    };
}

internal static class SchematicProtectedRuleExecutionProjection
{
    /// <summary>
    /// Converts a protected-readability evaluation into a census with fixed identifier and version
    /// strings, projecting each rule result in its original order.
    /// </summary>
    internal static TorlaVo.Core.Design.Verification.SchematicProtectedRuleExecutionCensus Project(
        TorlaVo.Core.DesignQuality.SchematicProtectedReadabilityEvaluation evaluation)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        var results = evaluation.Results.Select(Project).ToArray();
        return new("v1", "schematic-protected-readability", "v2", evaluation.SheetNames, results);
    }

    private static TorlaVo.Core.Design.Verification.SchematicProtectedRuleExecutionResult Project(
        TorlaVo.Core.DesignQuality.SchematicQualityRuleResult result)
    {
        // Suppression and applicability evidence stay null when absent, and a present suppression
        // is tagged with the result's sheet name.
        return new("v1", result.SheetName, result.RuleId, Status(result.Status),
            result.Findings.Select(Project).ToArray(),
            result.Suppression is null ? null : QualityRuleSuppressionProjection.Project(result.Suppression, result.SheetName),
            result.ApplicabilityEvidence is null ? null : new TorlaVo.Core.Design.Verification.SchematicProtectedRuleApplicabilityEvidence("v1", result.RuleId, result.ApplicabilityEvidence.EvidenceCode),
            result.DiagnosticCode, DiagnosticType(result));
    }

    private static TorlaVo.Core.Design.Verification.SchematicProtectedRuleFindingEvidence Project(
        TorlaVo.Core.DesignQuality.QualityViolation finding)
    {
        // Severity, category and confidence become their lowercased enum names, the penalty goes
        // through Convert.ToDecimal with the invariant culture, and item ids are formatted with
        // "D" under the invariant culture.
        return new("v1", finding.ViolationId, finding.Description, finding.Severity.ToString().ToLowerInvariant(),
            finding.Category.ToString().ToLowerInvariant(), finding.Location.X, finding.Location.Y,
            Convert.ToDecimal(finding.Penalty, System.Globalization.CultureInfo.InvariantCulture),
            finding.Items.Select(item => item.Id.ToString("D", System.Globalization.CultureInfo.InvariantCulture)).ToArray(),
            finding.IsScoreExempt, finding.IsExcluded, finding.IsLocallyWaived, finding.WaiverReason,
            finding.Confidence.ToString().ToLowerInvariant());
    }

    private static string Status(TorlaVo.Core.DesignQuality.SchematicQualityRuleExecutionStatus status) => status switch
    {
        TorlaVo.Core.DesignQuality.SchematicQualityRuleExecutionStatus.Passed => "pass",
        TorlaVo.Core.DesignQuality.SchematicQualityRuleExecutionStatus.Failed => "fail",
        TorlaVo.Core.DesignQuality.SchematicQualityRuleExecutionStatus.NotApplicable => "not-applicable",
        TorlaVo.Core.DesignQuality.SchematicQualityRuleExecutionStatus.Suppressed => "suppressed",
        TorlaVo.Core.DesignQuality.SchematicQualityRuleExecutionStatus.Missing => "missing",
        TorlaVo.Core.DesignQuality.SchematicQualityRuleExecutionStatus.Incomplete => "incomplete",
        TorlaVo.Core.DesignQuality.SchematicQualityRuleExecutionStatus.Error => "error",
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, "Unknown runtime rule status.")
    };

    /// <summary>
    /// Only Missing and Incomplete get a fixed type, and Error passes the result's Diagnostic text
    /// through. Every other status gives null, so passed, failed, not-applicable and suppressed
    /// rules carry no diagnostic type.
    /// </summary>
    private static string? DiagnosticType(TorlaVo.Core.DesignQuality.SchematicQualityRuleResult result) => result.Status switch
    {
        TorlaVo.Core.DesignQuality.SchematicQualityRuleExecutionStatus.Missing => "missing",
        TorlaVo.Core.DesignQuality.SchematicQualityRuleExecutionStatus.Incomplete => "incomplete",
        TorlaVo.Core.DesignQuality.SchematicQualityRuleExecutionStatus.Error => result.Diagnostic,
        _ => null
    };
}
