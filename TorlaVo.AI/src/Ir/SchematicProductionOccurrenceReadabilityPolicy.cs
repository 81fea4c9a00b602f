/*
 * Decides whether a renderer-built schematic readability scene is acceptable, returning an
 * evaluation that carries issues and an advisory margin-shortfall total. Evaluate first rejects
 * incomplete scenes, scenes not bound to the audited renderer geometry and pinned settings, and
 * scenes with scope exclusions. It then runs the shadow metric and hands the report to
 * EvaluateMeasuredScene, which also serves callers that already hold a report.
 * EvaluateMeasuredScene checks that the report is bound to the scene and geometry, then runs each
 * census validator in turn. The validators share one issue list and accumulate into one running
 * shortfall by reference.
 */
using TorlaVo.Core.DesignQuality.Readability;
using System.Collections.Immutable;

namespace TorlaVo.AI.Ir;

internal static partial class SchematicProductionOccurrenceReadabilityPolicy
{
    internal const string MetricIdentity = "schematic-production-occurrence-readability-metric/shadow-v1";
    internal const string PolicyIdentity = "schematic-production-occurrence-readability-policy/v3";
    internal const long HardOverlapBoundaryIu = 0;
    /// <summary>
    /// Clearance below this advisory margin adds to the shortfall total without rejecting; only
    /// negative distances produce Reject issues.
    /// </summary>
    internal const long AdvisoryPositiveMarginIu = 3810;

    private const string ShadowSchemaId = "torlavo.schematic-readability.shadow-metric";
    private const string ShadowSchemaVersion = "v1";
    private const string TextWireMetric = "visible-ink-to-wire-round-capsule";
    private const string ForeignTextMetric = "visible-ink-to-foreign-visible-ink";
    private const string OwnerResolvedMetric = "field-visible-ink-to-owner-body";
    private const string OwnerMissingMetric = "owner-body-resolved";
    private const string OwnerAnchorMetric = "field-anchor-to-owner-body";
    private const string ForeignDeltaMetric = "nearest-foreign-body-minus-owner-body";
    private const string OwnerRayInterceptionsMetric = "foreign-body-interceptions-on-anchor-owner-ray";
    private const string ReferenceValueInkMetric = "reference-value-visible-ink-distance";
    private const string ReferenceValueDeltaXMetric = "reference-value-anchor-delta-x";
    private const string ReferenceValueDeltaYMetric = "reference-value-anchor-delta-y";

    internal static SchematicProductionOccurrenceReadabilityEvaluation Evaluate(SchematicReadabilitySceneBuildResult build)
    {
        ArgumentNullException.ThrowIfNull(build);
        if (!build.IsComplete || build.Scene is null)
        {
            // When the build reports issues, they are joined as "code:message" entries separated
            // by ';'; otherwise a fixed absence message is used.
            string diagnostic = build.Issues.IsEmpty ? "The renderer-qualified readability scene is absent." : string.Join(';', build.Issues.Select(issue => issue.Code + ":" + issue.Message));
            return Indeterminate(SchematicProductionOccurrenceReadabilityIssueCode.SceneIncomplete, diagnostic, build.Scene?.SceneSha256);
        }

        SchematicReadabilityScene scene = build.Scene;
        SchematicReadabilityRendererAudit audit = SchematicReadabilityRendererAudit.Current;
        // Any audit flag that is in the wrong state, or any mismatch in the geometry or
        // render-settings identity hash, makes the result indeterminate rather than measured.
        if (audit.Wp3RRequired || !audit.CanonicalStrokeGeometryUsedByPreview || !audit.RendererGeometryParityEstablished || !audit.CompleteRenderRecipeStateBound || !string.Equals(scene.GeometryIdentity.IdentitySha256, SchematicReadabilityGeometryIdentity.Current.IdentitySha256, StringComparison.Ordinal) || !string.Equals(scene.RenderSettings.IdentitySha256, TorlaVo.Core.Rendering.SchematicRenderSettings.PinnedReadabilityV1.IdentitySha256, StringComparison.Ordinal))
        {
            return Indeterminate(SchematicProductionOccurrenceReadabilityIssueCode.RendererBindingMismatch, "The scene does not bind the audited renderer geometry and pinned visibility profile.", scene.SceneSha256);
        }

        if (!scene.ScopeExclusions.IsEmpty)
        {
            return Indeterminate(SchematicProductionOccurrenceReadabilityIssueCode.ScopeExcluded, "At least one visible object is outside the renderer-qualified occurrence census.", scene.SceneSha256);
        }

        SchematicReadabilityShadowReport report;
        try
        {
            report = SchematicReadabilityShadowMetric.Measure(scene);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return Indeterminate(SchematicProductionOccurrenceReadabilityIssueCode.MetricBindingMismatch, "The renderer-exact metric could not complete (" + exception.GetType().Name + ").", scene.SceneSha256);
        }

        return EvaluateMeasuredScene(scene, report);
    }

    internal static SchematicProductionOccurrenceReadabilityEvaluation EvaluateMeasuredScene(
        SchematicReadabilityScene scene,
        SchematicReadabilityShadowReport report)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(report);
        // A report from another schema, scene or geometry, or one that carries scope exclusions of
        // its own, is refused before any row is read.
        if (!report.SchemaId.Equals(ShadowSchemaId, StringComparison.Ordinal)
            || !report.SchemaVersion.Equals(ShadowSchemaVersion, StringComparison.Ordinal)
            || !report.SceneSha256.Equals(scene.SceneSha256, StringComparison.Ordinal)
            || !report.GeometryIdentitySha256.Equals(SchematicReadabilityGeometryIdentity.Current.IdentitySha256, StringComparison.Ordinal)
            || !report.ScopeExclusions.IsEmpty)
        {
            return Indeterminate(SchematicProductionOccurrenceReadabilityIssueCode.MetricBindingMismatch, "The raw shadow report does not bind the exact complete scene and geometry identity.", scene.SceneSha256, report.ReportSha256);
        }

        var issues = new List<SchematicProductionOccurrenceReadabilityIssue>();
        long marginShortfall = 0;
        // Passed by reference to the field-owner validator; whatever value it holds afterwards
        // becomes the evaluation's fourth argument.
        long zero = 0;
        ValidateTextWireCensus(scene, report, issues, ref marginShortfall);
        ValidateForeignTextCensus(scene, report, issues, ref marginShortfall);
        ValidateFieldOwnerCensus(scene, report, issues, ref zero);
        return new SchematicProductionOccurrenceReadabilityEvaluation(scene.SceneSha256, report.ReportSha256, marginShortfall, zero, issues);
    }

    private static void ValidateTextWireCensus(
        SchematicReadabilityScene scene,
        SchematicReadabilityShadowReport report,
        List<SchematicProductionOccurrenceReadabilityIssue> issues,
        ref long marginShortfall)
    {
        // The collection expression materialises the rows once, so the count, membership and
        // duplicate checks below all see the same array.
        SchematicReadabilityShadowRow[] rows = [.. report.Rows.Where(row => row.Predicate == SchematicReadabilityPredicate.TextForeignToWireInk)];
        // Expects one row per text/wire pair on the same sheet; for example, a sheet with 3 texts
        // and 4 wires expects 12 rows, and the sheet totals are summed. The cast to long keeps the
        // product from overflowing int.
        long rowsPerSheet = scene.Sheets.Sum(sheet => scene.Texts.Count(text => text.Key.SheetPath.Equals(sheet.SheetPath, StringComparison.Ordinal)) * (long)scene.Wires.Count(wire => wire.Key.SheetPath.Equals(sheet.SheetPath, StringComparison.Ordinal)));
        // The null-forgiving access to Obstacle is reached only after the pattern match earlier in
        // the same && chain has confirmed a value. The sheet checks require the subject and the
        // wire to lie on the row's own sheet.
        if (rows.Length != rowsPerSheet || !rows.All(row => row.MetricName.Equals(TextWireMetric, StringComparison.Ordinal)
            && scene.Texts.Any(text => text.Key == row.Subject)
            && row.Obstacle is { } obstacle && scene.Wires.Any(wire => wire.Key == obstacle)
            && row.SheetPath.Equals(row.Subject.SheetPath, StringComparison.Ordinal)
            && row.SheetPath.Equals(row.Obstacle!.Value.SheetPath, StringComparison.Ordinal))
            || rows.Select(row => (row.Subject, row.Obstacle)).Distinct().Count() != rows.Length)
        {
            // A failed census adds one indeterminate issue and returns early, so no overlap or
            // shortfall is taken from an untrustworthy row set.
            issues.Add(Issue(SchematicProductionOccurrenceReadabilityIssueCode.MetricCensusMismatch, SchematicProductionOccurrenceReadabilityStatus.Indeterminate, null, null, "The renderer-exact text/wire row census is incomplete, duplicated, or foreign."));
            return;
        }

        foreach (SchematicReadabilityShadowRow row in rows)
        {
            bool scopeExcluded = row.AttachmentDisposition == SchematicReadabilityAttachmentDisposition.TrustedScopeExcluded;
            // A scope-excluded row must have no distance, and every other row must have one; any
            // other combination is contradictory evidence.
            if (scopeExcluded ? row.SignedDistanceIu is not null : row.SignedDistanceIu is null)
            {
                issues.Add(Issue(SchematicProductionOccurrenceReadabilityIssueCode.MetricBindingMismatch, SchematicProductionOccurrenceReadabilityStatus.Indeterminate, row.Subject.Canonical, row.Obstacle?.Canonical, "A text/wire row has contradictory attachment and distance evidence."));
                continue;
            }

            if (!scopeExcluded)
            {
                long distance = row.SignedDistanceIu!.Value;
                // For example, a distance of -150 reports an overlap of 150 IU and also adds a
                // shortfall of 3810 + 150 = 3960.
                if (distance < 0)
                {
                    issues.Add(Issue(SchematicProductionOccurrenceReadabilityIssueCode.TextWireOverlap, SchematicProductionOccurrenceReadabilityStatus.Reject, row.Subject.Canonical, row.Obstacle?.Canonical, $"Visible text ink overlaps an electrical wire by {-distance} IU."));
                }

                marginShortfall = SaturatingAdd(marginShortfall, PositiveMarginShortfall(distance));
            }
        }
    }

    private static void ValidateForeignTextCensus(
        SchematicReadabilityScene scene,
        SchematicReadabilityShadowReport report,
        List<SchematicProductionOccurrenceReadabilityIssue> issues,
        ref long marginShortfall)
    {
        SchematicReadabilityShadowRow[] rows = [.. report.Rows.Where(row => row.Predicate == SchematicReadabilityPredicate.TextForeignText)];
        long comparisonsPerSheet = 0;
        foreach (SchematicReadabilitySheet sheet in scene.Sheets)
        {
            // Texts are taken per sheet, so pairs never span sheets.
            SchematicReadabilityText[] texts = [.. scene.Texts.Where(text => text.Key.SheetPath.Equals(sheet.SheetPath, StringComparison.Ordinal))];
            for (int first = 0; first < texts.Length; first++)
            {
                // Counts each unordered pair once (second index above first) and only when the
                // owners differ; for example, owners A, A, B on one sheet give 2 comparisons.
                comparisonsPerSheet += texts.Skip(first + 1).LongCount(second => second.Owner != texts[first].Owner);
            }
        }

        // Unlike the text/wire census, every foreign-text row must carry a distance, because no
        // scope-excluded disposition is accepted here.
        if (rows.Length != comparisonsPerSheet || !rows.All(row => row.MetricName.Equals(ForeignTextMetric, StringComparison.Ordinal)
            && row.SignedDistanceIu.HasValue
            && scene.Texts.Any(text => text.Key == row.Subject)
            && row.Obstacle is { } obstacle && scene.Texts.Any(text => text.Key == obstacle))
            || rows.Select(row => (row.Subject, row.Obstacle)).Distinct().Count() != rows.Length)
        {
            issues.Add(Issue(SchematicProductionOccurrenceReadabilityIssueCode.MetricCensusMismatch, SchematicProductionOccurrenceReadabilityStatus.Indeterminate, null, null, "The renderer-exact foreign-text row census is incomplete, duplicated, or foreign."));
            return;
        }

        foreach (SchematicReadabilityShadowRow row in rows)
        {
            long distance = row.SignedDistanceIu!.Value;
            // Overlaps are flagged for every foreign-text pair. Margin shortfall accumulates only
            // when either side is not of the Text kind.
            bool componentFieldEvidence = row.Subject.Kind != SchematicReadabilityObjectKind.Text || row.Obstacle!.Value.Kind != SchematicReadabilityObjectKind.Text;
            if (distance < 0)
            {
                issues.Add(Issue(SchematicProductionOccurrenceReadabilityIssueCode.ForeignTextOverlap, SchematicProductionOccurrenceReadabilityStatus.Reject, row.Subject.Canonical, row.Obstacle?.Canonical, componentFieldEvidence ? $"A component field overlaps visible text owned by another object by {-distance} IU." : $"Visible text overlaps visible text owned by another object by {-distance} IU."));
            }

            if (componentFieldEvidence)
            {
                marginShortfall = SaturatingAdd(marginShortfall, PositiveMarginShortfall(distance));
            }
        }
    }

    /// <summary>
    /// True for any of the three reference-value metric names, compared ordinally.
    /// </summary>
    private static bool IsReferenceValuePairMetric(string metricName)
        => metricName.Equals(ReferenceValueInkMetric, StringComparison.Ordinal)
        || metricName.Equals(ReferenceValueDeltaXMetric, StringComparison.Ordinal)
        || metricName.Equals(ReferenceValueDeltaYMetric, StringComparison.Ordinal);

    /// <summary>
    /// Returns the row only when exactly one row has the metric name; both zero matches and
    /// duplicates yield null.
    /// </summary>
    private static SchematicReadabilityShadowRow? Single(IReadOnlyList<SchematicReadabilityShadowRow> rows, string metricName)
    {
        SchematicReadabilityShadowRow[] matches = [.. rows.Where(row => row.MetricName.Equals(metricName, StringComparison.Ordinal))];
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// The operands passed here are never negative, so the comparison caps the sum at long.MaxValue
    /// instead of letting it wrap.
    /// </summary>
    private static long SaturatingAdd(long left, long right) => right > long.MaxValue - left ? long.MaxValue : left + right;

    /// <summary>
    /// For example, a clearance of 1000 gives 2810, and a clearance of 5000 gives 0. Int128 keeps
    /// the subtraction exact even when the clearance is close to long.MinValue, and the result is
    /// then clamped back into the long range.
    /// </summary>
    private static long PositiveMarginShortfall(long clearance)
    {
        Int128 shortfall = (Int128)AdvisoryPositiveMarginIu - clearance;
        if (shortfall <= 0)
        {
            return 0;
        }

        return shortfall >= long.MaxValue ? long.MaxValue : (long)shortfall;
    }

    private static SchematicProductionOccurrenceReadabilityIssue Issue(
        SchematicProductionOccurrenceReadabilityIssueCode code,
        SchematicProductionOccurrenceReadabilityStatus status,
        string? subject,
        string? obstacle,
        string diagnostic)
        => new(code, status, subject, obstacle, diagnostic);

    /// <summary>
    /// Builds an evaluation with zero totals and a single indeterminate issue that has no subject
    /// or obstacle, used for every early exit.
    /// </summary>
    private static SchematicProductionOccurrenceReadabilityEvaluation Indeterminate(
        SchematicProductionOccurrenceReadabilityIssueCode code,
        string diagnostic,
        string? sceneSha256,
        string? metricReportSha256 = null)
        => new(sceneSha256, metricReportSha256, 0, 0, [Issue(code, SchematicProductionOccurrenceReadabilityStatus.Indeterminate, null, null, diagnostic)]);
}
