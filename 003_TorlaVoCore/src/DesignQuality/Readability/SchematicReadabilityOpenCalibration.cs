using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TorlaVo.Core.DesignQuality.Readability;

/// <summary>Whether a rule's (or an evaluation's) evidence covers the whole scene.</summary>
public enum SchematicReadabilityOpenCalibrationDisposition
{
    /// <summary>Every row was measured: passes and failures can be read from it.</summary>
    Supported,
    /// <summary>The scene or some rows could not be measured; nothing can be read from it.</summary>
    Indeterminate,
}

/// <summary>Whether every occurrence of a rule has a comparator outcome.</summary>
public enum SchematicReadabilityOpenCalibrationStatus
{
    Complete,
    Incomplete,
}

/// <summary>A readability clearance rule: its id, the rows it reads and what it asks.</summary>
public sealed record SchematicReadabilityRuleDefinition(
    string RuleId,
    SchematicReadabilityPredicate Predicate,
    string MetricName,
    string Description);

/// <summary>One compared row of a rule, identified by rule, subject and obstacle.</summary>
public sealed record SchematicReadabilityOpenCalibrationOccurrence(
    string OccurrenceId,
    string RuleId,
    string SheetPath,
    SchematicReadabilityObjectKey Subject,
    SchematicReadabilityObjectKey? Obstacle,
    long? SignedDistanceIu,
    long MinimumClearanceIu,
    SchematicReadabilityOpenCalibrationComparatorOutcome ComparatorOutcome);

/// <summary>A rule's compared occurrences; a rule with rows it could not compare is incomplete.</summary>
public sealed record SchematicReadabilityOpenCalibrationRuleResult(
    string RuleId,
    SchematicReadabilityOpenCalibrationDisposition Disposition,
    SchematicReadabilityOpenCalibrationStatus Status,
    string? DiagnosticCode,
    string? Diagnostic,
    ImmutableArray<SchematicReadabilityOpenCalibrationOccurrence> Occurrences);

/// <summary>
/// The three clearance rules evaluated on one scene, bound to the policy, scene and raw report.
/// <see cref="PositiveMarginCalibrated"/> tells whether a minimum above the 0 IU overlap boundary
/// was applied.
/// </summary>
public sealed record SchematicReadabilityOpenCalibrationEvaluation(
    string PolicyIdentitySha256,
    string? SceneSha256,
    string? MetricReportSha256,
    string EvaluationSha256,
    SchematicReadabilityOpenCalibrationDisposition Disposition,
    bool PositiveMarginCalibrated,
    ImmutableArray<SchematicReadabilityOpenCalibrationRuleResult> Rules);

/// <summary>
/// The open-calibration readability rules: visible text must not overlap a wire, a foreign text,
/// or a body. Open calibration holds only the hard 0 IU boundary (a negative gap fails); a
/// calibrated minimum per rule id may be given to ask for a positive margin.
/// </summary>
public static partial class SchematicReadabilityOpenCalibrationPolicy
{
    public const long HardOverlapBoundaryIu = 0;

    public static ImmutableArray<SchematicReadabilityRuleDefinition> RuleDefinitions { get; } =
    [
        new("text_wire_clearance", SchematicReadabilityPredicate.TextForeignToWireInk,
            SchematicReadabilityShadowMetric.TextWireMetric, "Visible text ink keeps clear of electrical wires."),
        new("text_text_clearance", SchematicReadabilityPredicate.TextForeignText,
            SchematicReadabilityShadowMetric.ForeignTextMetric, "Visible text ink keeps clear of text other objects own."),
        new("text_body_clearance", SchematicReadabilityPredicate.TextToBodyInk,
            SchematicReadabilityShadowMetric.TextBodyMetric, "Field ink keeps clear of symbol and sheet bodies."),
    ];

    public static SchematicReadabilityOpenCalibrationComparatorOutcome CompareTextWireClearance(
        SchematicReadabilityShadowRow row) => Compare(row, HardOverlapBoundaryIu);

    public static SchematicReadabilityOpenCalibrationComparatorOutcome CompareTextTextClearance(
        SchematicReadabilityShadowRow row) => Compare(row, HardOverlapBoundaryIu);

    public static SchematicReadabilityOpenCalibrationComparatorOutcome CompareTextBodyClearance(
        SchematicReadabilityShadowRow row) => Compare(row, HardOverlapBoundaryIu);

    /// <summary>
    /// An excluded row blocks (it is neither pass nor fail); a row with no distance is incomplete
    /// evidence; otherwise the gap is compared with the minimum.
    /// </summary>
    static SchematicReadabilityOpenCalibrationComparatorOutcome Compare(SchematicReadabilityShadowRow row, long minimumIu)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.AttachmentDisposition == SchematicReadabilityAttachmentDisposition.TrustedScopeExcluded)
            return SchematicReadabilityOpenCalibrationComparatorOutcome.Blocking;
        return row.SignedDistanceIu is { } distance
            ? CompareMinimumClearance(distance, minimumIu)
            : SchematicReadabilityOpenCalibrationComparatorOutcome.IncompleteEvidence;
    }

    /// <summary>
    /// Measures <paramref name="build"/>'s scene and compares every row of each rule. An
    /// incomplete build, or a scene with objects out of scope, leaves every rule incomplete.
    /// <paramref name="calibratedMinimumsIu"/> (by rule id) raises a rule's minimum above 0 IU.
    /// </summary>
    public static SchematicReadabilityOpenCalibrationEvaluation Evaluate(
        SchematicReadabilitySceneBuildResult build,
        IReadOnlyDictionary<string, long>? calibratedMinimumsIu)
    {
        ArgumentNullException.ThrowIfNull(build);
        var calibrated = calibratedMinimumsIu is not null && calibratedMinimumsIu.Values.Any(v => v > HardOverlapBoundaryIu);
        var policy = PolicyIdentity(calibratedMinimumsIu);
        var scene = build.Scene;
        if (!build.IsComplete || scene is null || !scene.ScopeExclusions.IsEmpty)
        {
            var (code, detail) = !build.IsComplete || scene is null
                ? ("scene-incomplete", build.Issues.IsEmpty ? "no scene" : string.Join(';', build.Issues.Select(i => i.Code + ":" + i.Message)))
                : ("scope-excluded", string.Join(';', scene.ScopeExclusions.Select(e => e.Key.Canonical + ":" + e.Reason)));
            var rules = RuleDefinitions.Select(d => new SchematicReadabilityOpenCalibrationRuleResult(d.RuleId,
                SchematicReadabilityOpenCalibrationDisposition.Indeterminate, SchematicReadabilityOpenCalibrationStatus.Incomplete,
                code, detail, ImmutableArray<SchematicReadabilityOpenCalibrationOccurrence>.Empty)).ToImmutableArray();
            return new(policy, scene?.SceneSha256, null, EvaluationHash(policy, scene?.SceneSha256, null, rules),
                SchematicReadabilityOpenCalibrationDisposition.Indeterminate, calibrated, rules);
        }

        var report = SchematicReadabilityShadowMetric.Measure(scene);
        var results = ImmutableArray.CreateBuilder<SchematicReadabilityOpenCalibrationRuleResult>();
        foreach (var definition in RuleDefinitions)
        {
            var minimum = calibratedMinimumsIu is not null && calibratedMinimumsIu.TryGetValue(definition.RuleId, out var m)
                ? Math.Max(m, HardOverlapBoundaryIu)
                : HardOverlapBoundaryIu;
            var occurrences = report.Rows
                .Where(r => r.Predicate == definition.Predicate && r.MetricName == definition.MetricName)
                .Select(r => new SchematicReadabilityOpenCalibrationOccurrence(
                    definition.RuleId + ":" + r.Subject.Canonical + "->" + r.Obstacle?.Canonical,
                    definition.RuleId, r.SheetPath, r.Subject, r.Obstacle, r.SignedDistanceIu, minimum,
                    Compare(r, minimum)))
                .ToImmutableArray();
            var incomplete = occurrences.Where(o =>
                o.ComparatorOutcome == SchematicReadabilityOpenCalibrationComparatorOutcome.IncompleteEvidence).ToArray();
            results.Add(incomplete.Length == 0
                ? new(definition.RuleId, SchematicReadabilityOpenCalibrationDisposition.Supported,
                    SchematicReadabilityOpenCalibrationStatus.Complete, null, null, occurrences)
                : new(definition.RuleId, SchematicReadabilityOpenCalibrationDisposition.Indeterminate,
                    SchematicReadabilityOpenCalibrationStatus.Incomplete, "unmeasured-rows",
                    string.Join(';', incomplete.Select(o => o.OccurrenceId)), occurrences));
        }

        var built = results.ToImmutable();
        var disposition = built.All(r => r.Status == SchematicReadabilityOpenCalibrationStatus.Complete)
            ? SchematicReadabilityOpenCalibrationDisposition.Supported
            : SchematicReadabilityOpenCalibrationDisposition.Indeterminate;
        return new(policy, scene.SceneSha256, report.ReportSha256,
            EvaluationHash(policy, scene.SceneSha256, report.ReportSha256, built), disposition, calibrated, built);
    }

    static string PolicyIdentity(IReadOnlyDictionary<string, long>? calibrated)
    {
        var b = new StringBuilder("schematic-readability-open-calibration/v1\n");
        b.Append(SchematicReadabilityGeometryIdentity.Current.IdentitySha256).Append('\n');
        foreach (var d in RuleDefinitions)
            b.Append(d.RuleId).Append('|').Append(d.Predicate).Append('|').Append(d.MetricName).Append('|')
                .Append(calibrated is not null && calibrated.TryGetValue(d.RuleId, out var m)
                    ? m.ToString(CultureInfo.InvariantCulture)
                    : "open")
                .Append('\n');
        return Sha(b.ToString());
    }

    static string EvaluationHash(string policy, string? scene, string? report,
        ImmutableArray<SchematicReadabilityOpenCalibrationRuleResult> rules)
    {
        var b = new StringBuilder();
        b.Append(policy).Append('|').Append(scene).Append('|').Append(report).Append('\n');
        foreach (var rule in rules)
        {
            b.Append(rule.RuleId).Append('|').Append(rule.Disposition).Append('|').Append(rule.Status).Append('|')
                .Append(rule.DiagnosticCode).Append('|').Append(rule.Occurrences.Length).Append('\n');
            foreach (var o in rule.Occurrences)
                b.Append(o.OccurrenceId).Append('|').Append(o.SignedDistanceIu?.ToString(CultureInfo.InvariantCulture))
                    .Append('|').Append(o.MinimumClearanceIu.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(o.ComparatorOutcome).Append('\n');
        }
        return Sha(b.ToString());
    }

    static string Sha(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
