using System.Collections.Immutable;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.DesignQuality.Readability;

namespace TorlaVo.AI.Ir;

/// <summary>One finding of the production occurrence readability policy.</summary>
internal sealed record SchematicProductionOccurrenceReadabilityIssue(
    SchematicProductionOccurrenceReadabilityIssueCode Code,
    SchematicProductionOccurrenceReadabilityStatus Status,
    string? Subject,
    string? Obstacle,
    string Diagnostic)
{
    internal string StableIdentity => StableIdentityHash.Create(
        "schematic-production-occurrence-readability-issue/v1:", writer =>
        {
            writer.Add((int)Code);
            writer.Add((int)Status);
            writer.Add(Subject);
            writer.Add(Obstacle);
            writer.Add(Diagnostic);
        });
}

/// <summary>
/// The production occurrence readability verdict on one scene: the scene and raw report it binds,
/// the advisory margin shortfall and field-owner distance (IU), and the issues. Any indeterminate
/// issue makes the whole verdict indeterminate, else any rejected one rejects it.
/// </summary>
internal sealed record SchematicProductionOccurrenceReadabilityEvaluation(
    string? SceneSha256,
    string? MetricReportSha256,
    long AdvisoryMarginShortfallIu,
    long AdvisoryFieldOwnerDistanceIu,
    IReadOnlyList<SchematicProductionOccurrenceReadabilityIssue> Issues)
{
    internal SchematicProductionOccurrenceReadabilityStatus Status =>
        Issues.Any(issue => issue.Status == SchematicProductionOccurrenceReadabilityStatus.Indeterminate)
            ? SchematicProductionOccurrenceReadabilityStatus.Indeterminate
            : Issues.Any(issue => issue.Status == SchematicProductionOccurrenceReadabilityStatus.Reject)
                ? SchematicProductionOccurrenceReadabilityStatus.Reject
                : SchematicProductionOccurrenceReadabilityStatus.Pass;

    /// <summary>Measured, and no hard overlap or field-owner issue.</summary>
    internal bool IsHardClean => Status == SchematicProductionOccurrenceReadabilityStatus.Pass;

    internal string StableIdentity => StableIdentityHash.Create(
        "schematic-production-occurrence-readability-evaluation/v1:", writer =>
        {
            writer.Add(SchematicProductionOccurrenceReadabilityPolicy.PolicyIdentity);
            writer.Add(SceneSha256);
            writer.Add(MetricReportSha256);
            writer.Add(AdvisoryMarginShortfallIu);
            writer.Add(AdvisoryFieldOwnerDistanceIu);
            writer.Add(Issues.Count);
            foreach (var issue in Issues)
                writer.Add(issue.StableIdentity);
        });
}

internal static partial class SchematicProductionOccurrenceReadabilityPolicy
{
    private static readonly string[] OwnerMetrics =
        [OwnerMissingMetric, OwnerResolvedMetric, OwnerAnchorMetric, ForeignDeltaMetric, OwnerRayInterceptionsMetric];

    /// <summary>
    /// Each visible symbol field must carry exactly one row of each owner metric, and each owner
    /// with a visible Reference and Value exactly one row of each pair metric. A field whose owner
    /// body is unresolved, whose ink reaches into its owner body, that reads nearer a foreign body
    /// than its own, or whose way to its owner passes through a foreign body is rejected; so is a
    /// Reference/Value pair whose inks overlap. The anchor-to-owner gaps add up into
    /// <paramref name="ownerDistance"/>, the advisory field-owner distance.
    /// </summary>
    private static void ValidateFieldOwnerCensus(
        SchematicReadabilityScene scene,
        SchematicReadabilityShadowReport report,
        List<SchematicProductionOccurrenceReadabilityIssue> issues,
        ref long ownerDistance)
    {
        SchematicReadabilityShadowRow[] rows = [.. report.Rows.Where(row => row.Predicate == SchematicReadabilityPredicate.FieldOwner)];
        SchematicReadabilityText[] fields = [.. scene.Texts.Where(text => text.Key.Kind == SchematicReadabilityObjectKind.CompleteSymbolText)];
        long pairs = fields.GroupBy(field => field.Owner).LongCount(owner =>
            owner.Count(field => field.Key.FieldRole == "Reference") == 1
            && owner.Count(field => field.Key.FieldRole == "Value") == 1);
        var bySubject = rows.GroupBy(row => row.Subject).ToDictionary(group => group.Key, group => group.ToArray());
        if (rows.LongLength != fields.LongLength * OwnerMetrics.Length + pairs * 3
            || !rows.All(row => OwnerMetrics.Contains(row.MetricName) || IsReferenceValuePairMetric(row.MetricName))
            || !fields.All(field => bySubject.TryGetValue(field.Key, out var own)
                && OwnerMetrics.All(metric => Single(own, metric) is not null)))
        {
            issues.Add(Issue(SchematicProductionOccurrenceReadabilityIssueCode.MetricCensusMismatch, SchematicProductionOccurrenceReadabilityStatus.Indeterminate, null, null, "The renderer-exact field-owner row census is incomplete, duplicated, or foreign."));
            return;
        }

        foreach (var field in fields.OrderBy(field => field.Key))
        {
            var own = bySubject[field.Key];
            var subject = field.Key.Canonical;
            if (Single(own, OwnerMissingMetric)!.SignedDistanceIu != 1)
            {
                issues.Add(Issue(SchematicProductionOccurrenceReadabilityIssueCode.FieldOwnerUnresolved, SchematicProductionOccurrenceReadabilityStatus.Reject, subject, field.Owner.Canonical, "The field's owner body is not in the scene."));
                continue;
            }

            if (Single(own, OwnerResolvedMetric)!.SignedDistanceIu is < 0 and var inkGap)
                issues.Add(Issue(SchematicProductionOccurrenceReadabilityIssueCode.FieldInkOverlapsOwnerBody, SchematicProductionOccurrenceReadabilityStatus.Reject, subject, field.Owner.Canonical, $"The field's ink reaches {-inkGap} IU into its own body."));
            var delta = Single(own, ForeignDeltaMetric)!;
            if (delta.SignedDistanceIu is < 0)
                issues.Add(Issue(SchematicProductionOccurrenceReadabilityIssueCode.FieldCloserToForeignBody, SchematicProductionOccurrenceReadabilityStatus.Reject, subject, delta.Obstacle?.Canonical, $"The field reads {-delta.SignedDistanceIu} IU nearer another body than its own."));
            if (Single(own, OwnerRayInterceptionsMetric)!.SignedDistanceIu is > 0 and var crossed)
                issues.Add(Issue(SchematicProductionOccurrenceReadabilityIssueCode.FieldOwnerRayIntercepted, SchematicProductionOccurrenceReadabilityStatus.Reject, subject, field.Owner.Canonical, $"{crossed} foreign body(ies) stand between the field and its owner."));
            if (Single(own, OwnerAnchorMetric)!.SignedDistanceIu is > 0 and var anchorGap)
                ownerDistance = SaturatingAdd(ownerDistance, anchorGap);
            if (Single(own, ReferenceValueInkMetric) is { SignedDistanceIu: < 0 } pair)
                issues.Add(Issue(SchematicProductionOccurrenceReadabilityIssueCode.ReferenceValueInkOverlap, SchematicProductionOccurrenceReadabilityStatus.Reject, subject, pair.Obstacle?.Canonical, $"Reference and Value overlap by {-pair.SignedDistanceIu} IU."));
        }
    }
}
