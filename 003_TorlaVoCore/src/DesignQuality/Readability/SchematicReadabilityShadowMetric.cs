using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.DesignQuality.Readability;

/// <summary>What one shadow-metric row measures.</summary>
public enum SchematicReadabilityPredicate
{
    /// <summary>Text ink against an electrical wire of the same sheet.</summary>
    TextForeignToWireInk,
    /// <summary>Text ink against the ink of a text another object owns.</summary>
    TextForeignText,
    /// <summary>Field ink against a body of the same sheet, its own included.</summary>
    TextToBodyInk,
    /// <summary>A symbol field against its owner body and the bodies around it.</summary>
    FieldOwner,
}

/// <summary>Whether a row is measured, or left out because the text is meant to touch its obstacle.</summary>
public enum SchematicReadabilityAttachmentDisposition
{
    Measured,
    /// <summary>A label whose attachment point lies on the wire: it labels that wire.</summary>
    TrustedScopeExcluded,
}

/// <summary>
/// One raw measurement: the predicate and metric, the sheet occurrence, the subject and obstacle,
/// and the signed value in IU (a distance, a count or a flag, per <see cref="MetricName"/>); null
/// when the row is excluded or could not be measured.
/// </summary>
public sealed record SchematicReadabilityShadowRow(
    SchematicReadabilityPredicate Predicate,
    string MetricName,
    string SheetPath,
    SchematicReadabilityObjectKey Subject,
    SchematicReadabilityObjectKey? Obstacle,
    long? SignedDistanceIu,
    SchematicReadabilityAttachmentDisposition AttachmentDisposition = SchematicReadabilityAttachmentDisposition.Measured);

/// <summary>Every row measured on one scene, bound to the scene and geometry it was measured on.</summary>
public sealed record SchematicReadabilityShadowReport(
    string SchemaId,
    string SchemaVersion,
    string SceneSha256,
    string GeometryIdentitySha256,
    ImmutableArray<SchematicReadabilityScopeExclusion> ScopeExclusions,
    ImmutableArray<SchematicReadabilityShadowRow> Rows,
    string ReportSha256);

/// <summary>
/// The renderer-exact raw measurements of a readability scene: text ink against wires, foreign
/// texts and bodies, and each symbol field against its owner body (ink and anchor gaps, the nearest
/// foreign body, foreign bodies on the way from the anchor to the owner) and against its sibling
/// Reference/Value field. It measures only; comparing with a minimum is the policies' job.
/// </summary>
public static class SchematicReadabilityShadowMetric
{
    public const string SchemaId = "torlavo.schematic-readability.shadow-metric";
    public const string SchemaVersion = "v1";
    public const string TextWireMetric = "visible-ink-to-wire-round-capsule";
    public const string ForeignTextMetric = "visible-ink-to-foreign-visible-ink";
    public const string TextBodyMetric = "visible-ink-to-body-envelope";
    public const string OwnerInkMetric = "field-visible-ink-to-owner-body";
    public const string OwnerResolvedMetric = "owner-body-resolved";
    public const string OwnerAnchorMetric = "field-anchor-to-owner-body";
    public const string ForeignDeltaMetric = "nearest-foreign-body-minus-owner-body";
    public const string OwnerRayInterceptionsMetric = "foreign-body-interceptions-on-anchor-owner-ray";
    public const string ReferenceValueInkMetric = "reference-value-visible-ink-distance";
    public const string ReferenceValueDeltaXMetric = "reference-value-anchor-delta-x";
    public const string ReferenceValueDeltaYMetric = "reference-value-anchor-delta-y";

    public static SchematicReadabilityShadowReport Measure(SchematicReadabilityScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        if (!scene.GeometryIdentity.IdentitySha256.Equals(
                SchematicReadabilityGeometryIdentity.Current.IdentitySha256, StringComparison.Ordinal))
            throw new InvalidOperationException("The scene was drawn under another readability geometry.");
        var rows = ImmutableArray.CreateBuilder<SchematicReadabilityShadowRow>();
        foreach (var sheet in scene.Sheets)
        {
            var texts = scene.Texts.Where(t => t.Key.SheetPath.Equals(sheet.SheetPath, StringComparison.Ordinal))
                .OrderBy(t => t.Key).ToArray();
            var wires = scene.Wires.Where(w => w.Key.SheetPath.Equals(sheet.SheetPath, StringComparison.Ordinal))
                .OrderBy(w => w.Key).ToArray();
            var bodies = scene.Bodies.Where(b => b.Key.SheetPath.Equals(sheet.SheetPath, StringComparison.Ordinal))
                .OrderBy(b => b.Key).ToArray();
            foreach (var text in texts)
                foreach (var wire in wires)
                    rows.Add(MeasureTextToWireOccurrence(text, wire));
            for (var first = 0; first < texts.Length; first++)
                for (var second = first + 1; second < texts.Length; second++)
                    if (texts[first].Owner != texts[second].Owner)
                        rows.Add(MeasureTextToTextOccurrence(texts[first], texts[second]));
            foreach (var text in texts.Where(IsField))
                foreach (var body in bodies)
                    rows.Add(MeasureTextToBodyOccurrence(text, body));
            foreach (var field in texts.Where(t => t.Key.Kind == SchematicReadabilityObjectKind.CompleteSymbolText))
                rows.AddRange(MeasureFieldOwner(field, bodies));
            foreach (var owner in texts.Where(t => t.Key.Kind == SchematicReadabilityObjectKind.CompleteSymbolText)
                         .GroupBy(t => t.Owner))
            {
                var reference = owner.SingleOrDefault(t => t.Key.FieldRole == "Reference");
                var value = owner.SingleOrDefault(t => t.Key.FieldRole == "Value");
                if (reference is null || value is null) continue;
                rows.Add(new(SchematicReadabilityPredicate.FieldOwner, ReferenceValueInkMetric, sheet.SheetPath,
                    reference.Key, value.Key, InkDistance(reference, value)));
                rows.Add(new(SchematicReadabilityPredicate.FieldOwner, ReferenceValueDeltaXMetric, sheet.SheetPath,
                    reference.Key, value.Key, value.Anchor.X - reference.Anchor.X));
                rows.Add(new(SchematicReadabilityPredicate.FieldOwner, ReferenceValueDeltaYMetric, sheet.SheetPath,
                    reference.Key, value.Key, value.Anchor.Y - reference.Anchor.Y));
            }
        }

        var built = rows.ToImmutable();
        return new SchematicReadabilityShadowReport(SchemaId, SchemaVersion, scene.SceneSha256,
            scene.GeometryIdentity.IdentitySha256, scene.ScopeExclusions, built, ReportHash(scene, built));
    }

    /// <summary>
    /// Text ink against a wire's capsule; a label whose attachment point lies on the wire is left
    /// out (it is drawn on the wire it names).
    /// </summary>
    public static SchematicReadabilityShadowRow MeasureTextToWireOccurrence(
        SchematicReadabilityText text, SchematicReadabilityWire wire)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(wire);
        if (text.AttachmentPoint is { } point && SegmentGeometry.OnSegment(wire.Capsule.Start, wire.Capsule.End, point))
            return new(SchematicReadabilityPredicate.TextForeignToWireInk, TextWireMetric, text.Key.SheetPath,
                text.Key, wire.Key, null, SchematicReadabilityAttachmentDisposition.TrustedScopeExcluded);
        long? distance = text.Ink.IsDefaultOrEmpty
            ? null
            : text.Ink.Min(c => SchematicReadabilityGeometry.SignedDistanceIu(c, wire.Capsule));
        return new(SchematicReadabilityPredicate.TextForeignToWireInk, TextWireMetric, text.Key.SheetPath,
            text.Key, wire.Key, distance);
    }

    /// <summary>The smallest gap between the inks of two texts; negative when they overlap.</summary>
    public static SchematicReadabilityShadowRow MeasureTextToTextOccurrence(
        SchematicReadabilityText subject, SchematicReadabilityText obstacle)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentNullException.ThrowIfNull(obstacle);
        return new(SchematicReadabilityPredicate.TextForeignText, ForeignTextMetric, subject.Key.SheetPath,
            subject.Key, obstacle.Key, InkDistance(subject, obstacle));
    }

    /// <summary>The smallest gap between a text's ink and a body's box; negative when the ink reaches in.</summary>
    public static SchematicReadabilityShadowRow MeasureTextToBodyOccurrence(
        SchematicReadabilityText text, SchematicReadabilityBody body)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(body);
        return new(SchematicReadabilityPredicate.TextToBodyInk, TextBodyMetric, text.Key.SheetPath,
            text.Key, body.Key, BodyDistance(text, body));
    }

    static bool IsField(SchematicReadabilityText text)
        => text.Key.Kind is SchematicReadabilityObjectKind.CompleteSymbolText or SchematicReadabilityObjectKind.SheetText;

    static long? InkDistance(SchematicReadabilityText a, SchematicReadabilityText b)
    {
        if (a.Ink.IsDefaultOrEmpty || b.Ink.IsDefaultOrEmpty) return null;
        var best = long.MaxValue;
        foreach (var x in a.Ink)
            foreach (var y in b.Ink)
                best = Math.Min(best, SchematicReadabilityGeometry.SignedDistanceIu(x, y));
        return best;
    }

    static long? BodyDistance(SchematicReadabilityText text, SchematicReadabilityBody body)
        => text.Ink.IsDefaultOrEmpty
            ? null
            : text.Ink.Min(c => SchematicReadabilityGeometry.SignedDistanceIu(c, body.Envelope));

    /// <summary>
    /// The five owner rows of one field: its owner resolved (1) or not (0), its ink and anchor gaps
    /// to the owner body, the nearest foreign body's gap less the owner's (negative: the field reads
    /// nearer another body; that body is the row's obstacle), and the count of foreign bodies the
    /// straight line from the anchor to the owner body's centre passes through.
    /// </summary>
    static IEnumerable<SchematicReadabilityShadowRow> MeasureFieldOwner(
        SchematicReadabilityText field, SchematicReadabilityBody[] bodies)
    {
        var path = field.Key.SheetPath;
        var owner = bodies.FirstOrDefault(b => b.Key == field.Owner);
        yield return new(SchematicReadabilityPredicate.FieldOwner, OwnerResolvedMetric, path, field.Key,
            field.Owner, owner is null ? 0 : 1);
        var ownGap = owner is null ? null : BodyDistance(field, owner);
        yield return new(SchematicReadabilityPredicate.FieldOwner, OwnerInkMetric, path, field.Key, field.Owner, ownGap);
        yield return new(SchematicReadabilityPredicate.FieldOwner, OwnerAnchorMetric, path, field.Key, field.Owner,
            owner is null ? null : PointToBox(field.Anchor, owner.Envelope));

        SchematicReadabilityBody? nearest = null;
        long? nearestGap = null;
        foreach (var body in bodies.Where(b => b.Key != field.Owner))
        {
            var gap = BodyDistance(field, body);
            if (gap is null || nearestGap is not null && gap >= nearestGap) continue;
            nearest = body;
            nearestGap = gap;
        }
        yield return new(SchematicReadabilityPredicate.FieldOwner, ForeignDeltaMetric, path, field.Key,
            nearest?.Key, ownGap is null || nearestGap is null ? null : nearestGap.Value - ownGap.Value);

        long? interceptions = null;
        if (owner is not null)
        {
            var target = owner.Envelope.Center;
            interceptions = bodies.Where(b => b.Key != field.Owner)
                .LongCount(b => SegmentCrossesBox(field.Anchor, target, b.Envelope));
        }
        yield return new(SchematicReadabilityPredicate.FieldOwner, OwnerRayInterceptionsMetric, path, field.Key,
            field.Owner, interceptions);
    }

    static long PointToBox(Vector2L p, Box2L box)
    {
        var dx = Math.Max(0, Math.Max(box.Left - p.X, p.X - box.Right));
        var dy = Math.Max(0, Math.Max(box.Top - p.Y, p.Y - box.Bottom));
        return (long)Math.Floor(Math.Sqrt((double)dx * dx + (double)dy * dy));
    }

    /// <summary>True when the segment touches or passes through a box with area.</summary>
    static bool SegmentCrossesBox(Vector2L a, Vector2L b, Box2L box)
        => box.Width > 0 && box.Height > 0
           && SchematicReadabilityGeometry.SignedDistanceIu(new SchematicReadabilityCapsule(a, b, 0), box) <= 0;

    static string ReportHash(SchematicReadabilityScene scene, ImmutableArray<SchematicReadabilityShadowRow> rows)
    {
        var b = new StringBuilder();
        b.Append(SchemaId).Append('|').Append(SchemaVersion).Append('|').Append(scene.SceneSha256).Append('|')
            .Append(scene.GeometryIdentity.IdentitySha256).Append('\n');
        foreach (var e in scene.ScopeExclusions) b.Append("excluded|").Append(e.Key.Canonical).Append('\n');
        foreach (var row in rows)
            b.Append(string.Join('|', row.Predicate, row.MetricName, row.SheetPath, row.Subject.Canonical,
                    row.Obstacle?.Canonical, row.SignedDistanceIu?.ToString(CultureInfo.InvariantCulture),
                    row.AttachmentDisposition))
                .Append('\n');
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(b.ToString())));
    }
}
