/*
 * Builds a readability scene from a sequence of sheet occurrences. Build checks each occurrence
 * path, then draws that sheet's symbol bodies and fields, sheet boxes and properties, labels, free
 * texts and wires into builders that all sheets share. It also records the items the scene cannot
 * measure as scope exclusions. A single key set shared across sheets detects key collisions. Any
 * issue from any sheet discards the whole scene. Otherwise SceneHash fingerprints the content in
 * key order together with the render profile and geometry identity.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.Core.DesignQuality.Readability;

/// <summary>
/// Draws sheet occurrences into one readability scene: every symbol body with its pins, every
/// visible field, sheet property, label and free text as stroke-text ink, and every wire as a pen
/// capsule. Text boxes, tables and directive labels are drawn texts the scene does not measure:
/// they stand in <see cref="SchematicReadabilityScene.ScopeExclusions"/>, as do the bodies and
/// fields of symbols whose library drawing the sheet does not embed.
/// </summary>
public static class SchematicReadabilitySceneBuilder
{
    /// <summary>
    /// Problems are collected as issues instead of being thrown, so one result can report every bad
    /// path, key and ink failure. Only null arguments and null inputs throw.
    /// </summary>
    public static SchematicReadabilitySceneBuildResult Build(
        IEnumerable<SchematicReadabilitySheetInput> inputs,
        SchematicRenderSettings renderSettings,
        string? rootOccurrencePath)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(renderSettings);
        var issues = ImmutableArray.CreateBuilder<SchematicReadabilitySceneIssue>();
        var sheets = ImmutableArray.CreateBuilder<SchematicReadabilitySheet>();
        var texts = ImmutableArray.CreateBuilder<SchematicReadabilityText>();
        var bodies = ImmutableArray.CreateBuilder<SchematicReadabilityBody>();
        var wires = ImmutableArray.CreateBuilder<SchematicReadabilityWire>();
        var exclusions = ImmutableArray.CreateBuilder<SchematicReadabilityScopeExclusion>();
        // Ordinal comparison means paths that differ only in case count as distinct occurrences.
        var paths = new HashSet<string>(StringComparer.Ordinal);
        // Keys carry the sheet path, so the same item id can appear on two occurrences without
        // colliding here.
        var keys = new HashSet<SchematicReadabilityObjectKey>();

        foreach (var input in inputs)
        {
            ArgumentNullException.ThrowIfNull(input);
            var path = input.SheetPath;
            // A path such as "abc" or an all-blank path is rejected and the rest of that input is
            // skipped.
            if (string.IsNullOrWhiteSpace(path) || !path.StartsWith('/'))
            {
                issues.Add(new("InvalidOccurrencePath", $"Sheet occurrence path '{path}' does not start with '/'."));
                continue;
            }
            if (!paths.Add(path))
            {
                issues.Add(new("DuplicateOccurrencePath", $"Sheet occurrence path '{path}' is given twice."));
                continue;
            }
            // The appended "/" keeps sibling prefixes out: with root "/a", "/a" and "/a/b" pass,
            // but "/ab" fails.
            if (rootOccurrencePath is not null
                && !path.Equals(rootOccurrencePath, StringComparison.Ordinal)
                && !path.StartsWith(rootOccurrencePath + "/", StringComparison.Ordinal))
            {
                issues.Add(new("OccurrenceOutsideRoot", $"Sheet occurrence '{path}' is not under root '{rootOccurrencePath}'."));
                continue;
            }

            var sheet = input.Schematic;
            sheets.Add(new SchematicReadabilitySheet(path, sheet.Uuid));
            // Built once per sheet; it supplies the graphical body boxes of that sheet's symbols.
            var geometry = SchematicGeometry.Build(sheet);

            // A duplicate is reported as an issue, but the object is still added. The issue alone
            // is enough to void the scene.
            void AddKey(SchematicReadabilityObjectKey key)
            {
                if (!keys.Add(key))
                    issues.Add(new("DuplicateObjectKey", $"Two drawn objects share the key '{key.Canonical}'."));
            }

            void AddText(SchematicReadabilityObjectKey key, SchematicReadabilityObjectKey owner,
                SchematicReadabilityTextKind kind, SchematicStrokeTextRequest request, Vector2L? attachment = null)
            {
                // Blank text is dropped silently, with no key and no issue, so it neither collides
                // nor counts.
                if (string.IsNullOrWhiteSpace(request.Text)) return;
                // An ink failure is an issue and therefore discards the whole scene, not just this
                // text.
                if (!SchematicStrokeTextGeometry.TryBuild(request, out var primitive, out var failure))
                {
                    issues.Add(new("TextInkFailed", $"{key.Canonical}: {failure?.Code}:{failure?.Detail}"));
                    return;
                }
                // The key is claimed only after the ink has been built, so failed or blank texts
                // never reserve keys.
                AddKey(key);
                texts.Add(FromPrimitive(key, owner, kind, request.Text, primitive) with { AttachmentPoint = attachment });
            }

            foreach (var symbol in sheet.Symbols)
            {
                var bodyKey = new SchematicReadabilityObjectKey(SchematicReadabilityObjectKind.SymbolBody, path, symbol.Id);
                // Hidden fields count only when ShowHiddenFields is set. Fields with blank values
                // are always skipped.
                var visible = symbol.Fields.Where(field => (renderSettings.ShowHiddenFields || !field.IsHidden)
                    && !string.IsNullOrWhiteSpace(field.Value)).ToArray();
                // Without an embedded library drawing, neither the body nor its fields become
                // measurable objects. They become exclusions instead, and any exclusion makes
                // Evaluate report the scene as scope-excluded.
                if (SchematicGeometry.ResolveLibSymbol(sheet, symbol) is null)
                {
                    exclusions.Add(new(bodyKey, $"library symbol '{symbol.LibId}' is not embedded in the sheet"));
                    foreach (var field in visible)
                        exclusions.Add(new(bodyKey with { Kind = SchematicReadabilityObjectKind.CompleteSymbolText, FieldRole = field.Name },
                            "owner body unresolved"));
                    continue;
                }
                AddKey(bodyKey);
                bodies.Add(new SchematicReadabilityBody(bodyKey, symbol.LibId, geometry.SymbolGraphicalBodyBox(symbol)));
                foreach (var field in visible)
                {
                    // The field's drawn pose is resolved from both the field's and the symbol's
                    // orientation and mirror. The field's raw values are not drawn as stored.
                    var pose = SchematicStrokeTextGeometry.ResolveSymbolFieldPose(
                        field.Orientation, symbol.Orientation, symbol.Mirror, field.JustifyH, field.JustifyV);
                    AddText(bodyKey with { Kind = SchematicReadabilityObjectKind.CompleteSymbolText, FieldRole = field.Name },
                        bodyKey, SchematicReadabilityTextKind.SymbolField,
                        new SchematicStrokeTextRequest(field.Value, field.Position, pose.OrientationDegrees,
                            pose.JustifyH, pose.JustifyV, field.TextHeight, field.TextWidth, field.Thickness ?? 0,
                            field.IsBold, field.IsItalic, field.IsMirrored));
                }
            }

            foreach (var sub in sheet.Sheets)
            {
                var bodyKey = new SchematicReadabilityObjectKey(SchematicReadabilityObjectKind.SheetBody, path, sub.Id);
                AddKey(bodyKey);
                // Sheet boxes are always bodies, even when properties are hidden. The box comes
                // straight from position and size, with an empty library id.
                bodies.Add(new SchematicReadabilityBody(bodyKey, "", new Box2L(sub.Position, sub.Size)));
                // When ShowSheetProperties is off, only the box is kept for this sheet.
                if (!renderSettings.ShowSheetProperties) continue;
                foreach (var property in sub.Properties.Where(p => (renderSettings.ShowHiddenFields || !p.IsHidden)
                             && !string.IsNullOrWhiteSpace(p.Value)))
                {
                    // Only the exact, case-sensitive name "Sheetfile" is classed as SheetFile.
                    // Every other property name is classed as SheetName.
                    var kind = property.Name.Equals("Sheetfile", StringComparison.Ordinal)
                        ? SchematicReadabilityTextKind.SheetFile
                        : SchematicReadabilityTextKind.SheetName;
                    AddText(bodyKey with { Kind = SchematicReadabilityObjectKind.SheetText, FieldRole = property.Name },
                        bodyKey, kind,
                        new SchematicStrokeTextRequest(property.Value, property.Position, property.Orientation,
                            property.JustifyH, property.JustifyV, property.TextHeight, property.TextWidth,
                            property.Thickness ?? 0, property.IsBold, property.IsItalic, property.IsMirrored));
                }
            }

            // All three label lists share one loop. Each label owns its own text, and its position
            // is kept as the attachment point for the clearance rules.
            foreach (var (label, kind) in sheet.Labels.Select(l => ((SchLabelBase)l, SchematicReadabilityTextKind.NetLabel))
                         .Concat(sheet.GlobalLabels.Select(l => ((SchLabelBase)l, SchematicReadabilityTextKind.GlobalLabel)))
                         .Concat(sheet.HierarchicalLabels.Select(l => ((SchLabelBase)l, SchematicReadabilityTextKind.HierarchicalLabel))))
            {
                var key = new SchematicReadabilityObjectKey(SchematicReadabilityObjectKind.Text, path, label.Id);
                // A null request, for example an unnamed local label, skips the label without
                // claiming a key.
                if (LabelRequest(label) is { } request)
                    AddText(key, key, kind, request, label.Position);
            }

            foreach (var text in sheet.Texts)
            {
                var key = new SchematicReadabilityObjectKey(SchematicReadabilityObjectKind.Text, path, text.Id);
                // Free text is always drawn bottom-justified with stroke 0 and no italic or
                // mirror, whatever the item stores.
                AddText(key, key, SchematicReadabilityTextKind.FreeText,
                    new SchematicStrokeTextRequest(text.Value, text.Position, text.Orientation, text.JustifyH,
                        TextJustifyV.Bottom, text.TextHeight, text.TextWidth, 0, text.IsBold, false, false));
            }

            foreach (var wire in sheet.Wires)
            {
                var key = new SchematicReadabilityObjectKey(SchematicReadabilityObjectKind.Wire, path, wire.Id);
                AddKey(key);
                // A stroke width of 0 or below falls back to the render profile's default wire
                // width.
                wires.Add(new SchematicReadabilityWire(key, new SchematicReadabilityCapsule(wire.Start, wire.End,
                    wire.StrokeWidth > 0 ? wire.StrokeWidth : renderSettings.DefaultWireWidthIu)));
            }

            // These items are drawn, but the scene does not measure them, so each one becomes an
            // exclusion keyed as Text with its type name as the reason.
            foreach (var item in sheet.TextBoxes.Cast<SchematicItem>()
                         .Concat(sheet.Tables).Concat(sheet.DirectiveLabels))
            {
                exclusions.Add(new(new SchematicReadabilityObjectKey(SchematicReadabilityObjectKind.Text, path, item.Id),
                    $"{item.GetType().Name} text is not drawn by the readability scene"));
            }
        }

        // This covers an empty input sequence. When every input was rejected, issues are already
        // present as well.
        if (sheets.Count == 0)
            issues.Add(new("NoSheets", "No sheet occurrence was given."));
        // Partial scenes are never returned: one issue gives a null scene with all collected
        // issues.
        if (issues.Count > 0)
            return new SchematicReadabilitySceneBuildResult(null, issues.ToImmutable());

        var identity = SchematicReadabilityGeometryIdentity.Current;
        // The hash is taken over the builder contents, which are the same elements that go into
        // the scene below.
        var sha = SceneHash(sheets, texts, bodies, wires, exclusions, renderSettings, identity, rootOccurrencePath);
        return new SchematicReadabilitySceneBuildResult(
            new SchematicReadabilityScene(sheets.ToImmutable(), texts.ToImmutable(), bodies.ToImmutable(),
                wires.ToImmutable(), exclusions.ToImmutable(), renderSettings, identity, rootOccurrencePath, sha),
            ImmutableArray<SchematicReadabilitySceneIssue>.Empty);
    }

    /// <summary>
    /// The stroke text a label is drawn with: a local label's name at its connection point, a
    /// global or hierarchical label's moved off it past its flag; null for a label with no name.
    /// </summary>
    public static SchematicStrokeTextRequest? LabelRequest(SchLabelBase label)
    {
        // Global and hierarchical labels are placed by the hierarchy text geometry, which may
        // return null. A local label with an empty name yields null, and a whitespace-only name is
        // dropped later in AddText.
        ArgumentNullException.ThrowIfNull(label);
        return label switch
        {
            SchGlobalLabel global => SchematicHierarchyTextGeometry.ResolveGlobalLabel(global)?.Request,
            SchHierarchicalLabel hierarchical => SchematicHierarchyTextGeometry.ResolveHierarchicalLabel(hierarchical)?.Request,
            _ when string.IsNullOrEmpty(label.Name) => null,
            _ => new SchematicStrokeTextRequest(label.Name, label.Position, label.Orientation, label.JustifyH,
                label.JustifyV, label.TextHeight, label.TextWidth, label.Thickness ?? 0, label.IsBold,
                label.IsItalic, label.IsMirrored),
        };
    }

    /// <summary>A scene text from a built stroke primitive: one capsule of the pen per ink segment.</summary>
    public static SchematicReadabilityText FromPrimitive(
        SchematicReadabilityObjectKey key,
        SchematicReadabilityObjectKey owner,
        SchematicReadabilityTextKind kind,
        string value,
        SchematicStrokeTextPrimitive primitive)
        => new(key, owner, kind, value, primitive.Anchor, primitive.Pose.OrientationDegrees,
            primitive.Pose.JustifyH, primitive.Pose.JustifyV, primitive.Pose.Mirror,
            primitive.TextHeightIu, primitive.TextWidthIu, primitive.StrokeWidthIu,
            primitive.Segments.Select(s => new SchematicReadabilityCapsule(s.Start, s.End, primitive.StrokeWidthIu))
                .ToImmutableArray(),
            primitive.InkBounds);

    /// <summary>
    /// Bodies, texts, wires and exclusions are sorted by key, which compares by the ordinal
    /// canonical string. Their input order therefore does not change the hash. Sheets keep their
    /// input order, and each text's ink keeps primitive order.
    /// </summary>
    static string SceneHash(
        IEnumerable<SchematicReadabilitySheet> sheets,
        IEnumerable<SchematicReadabilityText> texts,
        IEnumerable<SchematicReadabilityBody> bodies,
        IEnumerable<SchematicReadabilityWire> wires,
        IEnumerable<SchematicReadabilityScopeExclusion> exclusions,
        SchematicRenderSettings settings,
        SchematicReadabilityGeometryIdentity identity,
        string? root)
    {
        var b = new StringBuilder();
        // Each part is formatted with the invariant culture and joined with '|'. A null part, such
        // as a null root, becomes an empty field.
        void Line(params object?[] parts) =>
            b.Append(string.Join('|', parts.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture)))).Append('\n');
        // The header binds the render profile identity, the geometry identity and the root. A
        // change to any of them changes the scene hash even when the objects are identical.
        Line("scene", settings.IdentitySha256, identity.IdentitySha256, root);
        foreach (var s in sheets) Line("sheet", s.SheetPath, s.SchematicUuid);
        foreach (var body in bodies.OrderBy(x => x.Key))
            Line("body", body.Key.Canonical, body.LibraryId, body.Envelope.Left, body.Envelope.Top, body.Envelope.Width, body.Envelope.Height);
        foreach (var text in texts.OrderBy(x => x.Key))
        {
            Line("text", text.Key.Canonical, text.Owner.Canonical, text.Kind, text.Value, text.Anchor.X, text.Anchor.Y,
                text.OrientationDegrees, text.JustifyH, text.JustifyV, text.Mirror, text.TextHeightIu, text.TextWidthIu,
                text.EffectiveStrokeWidthIu);
            // Every ink capsule is hashed, so a change in glyph geometry changes the hash even if
            // the text's string and pose do not.
            foreach (var c in text.Ink) Line("ink", c.Start.X, c.Start.Y, c.End.X, c.End.Y, c.DiameterIu);
        }
        foreach (var wire in wires.OrderBy(x => x.Key))
            Line("wire", wire.Key.Canonical, wire.Capsule.Start.X, wire.Capsule.Start.Y, wire.Capsule.End.X,
                wire.Capsule.End.Y, wire.Capsule.DiameterIu);
        foreach (var e in exclusions.OrderBy(x => x.Key)) Line("excluded", e.Key.Canonical, e.Reason);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(b.ToString())));
    }
}
