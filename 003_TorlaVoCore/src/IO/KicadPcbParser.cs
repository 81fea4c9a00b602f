/*
 * Builds a Footprint model from one parsed footprint S-expression node. The main loop walks the
 * node's list children in source order and dispatches on each keyword. Recognised tokens fill
 * typed fields or nested items. Tokens the model does not break out are kept as raw unknown
 * tokens, each tagged with the grammar phase in effect when it appeared. Once every child is read,
 * a fixed order of steps runs: property texts without a uuid get surrogate ids, the legacy
 * Reference/Value mirrors are used if no property token was seen, pads, graphics and property
 * texts are moved from footprint-local to board coordinates, and pads without their own mask or
 * paste margins take the footprint's values. The helpers below supply the property-text,
 * surrogate-id, clone, units, attribute and property pieces of that pipeline.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.IO;

/// <summary>
/// Parser for KiCad .kicad_pcb files producing a Board document
/// </summary>
public sealed partial class KicadPcbParser
{

    /// <summary>
    /// Entry point for a single footprint node; child 1 holds the library id and real content
    /// starts at child 2. sourceText, when given, lets raw tokens keep their exact source text.
    /// resolveNetName is passed to pad and graphic parsing. parseTextBox and parseZone are optional
    /// callbacks: when either is null, that token kind is stored raw instead of parsed.
    /// discardTedit drops tedit tokens entirely.
    /// </summary>
    internal static Footprint ParseFootprintNode(SExprNode node, string? sourceText = null,
        Func<string, int>? resolveNetName = null,
        Func<SExprNode, Model.PcbTextBox>? parseTextBox = null,
        Func<SExprNode, Model.Zone>? parseZone = null,
        bool discardTedit = false)
    {
        var fp = new Footprint();
        fp.LibraryId = GetString(node, 1);
        // Set by any property token, even one that yields no text; once true, the fp_text mirrors
        // are never promoted to property texts.
        var hasPropertyAttribute = false;
        // Reference/Value fp_text items mirrored as property texts, used only if no property token is seen.
        var syntheticText = new List<PcbText>();
        // Property texts without an explicit uuid, kept with their source (token ordinal, keyword)
        // so deterministic surrogate ids can be assigned once parsing is complete.
        var pathBSynthetics = new List<(PcbText Text, int Ordinal, string Keyword)>();
        // Counts every property token, including ones that produce no text, so an ordinal stays
        // tied to the token's position in the source.
        var propertyOrdinal = 0;

        // A header (version/generator) on the footprint's own line marks an inline header.
        for (int i = 2; i < node.Children.Count; i++)
        {
            var child = node.Children[i];
            if (!child.IsList) continue;
            // Only the first list child is examined, because the loop breaks after it. The header
            // counts as inline only when that child is a version/generator token on the same
            // source line as the footprint keyword.
            if (child.Line == node.Line && (child.Keyword is "version" or "generator" or "generator_version"))
                fp.HasInlineHeader = true;
            break;
        }

        // Grammar phase of the tokens seen so far: pre-descr, descr/tags, property/fp_text,
        // pre-pad items, pads.
        var grammarPhase = SExprPhase.PreDescr;
        for (int i = 2; i < node.Children.Count; i++)
        {
            var child = node.Children[i];
            if (child.IsList)
            {
                // Remembers how many unknown tokens existed before this child, so only the tokens
                // this child adds get phase-tagged below.
                int fpUnknownMark = fp.UnknownTokens.Count;
                switch (child.Keyword)
                {
                    case "version":
                        fp.Version = GetString(child, 1);
                        break;
                    case "generator":
                        fp.Generator = GetString(child, 1);
                        break;
                    case "generator_version":
                        fp.GeneratorVersion = GetString(child, 1);
                        break;
                    case "layer":
                        var layerName = GetString(child, 1);
                        // Only a layer name with the exact "B." prefix selects the back side; any
                        // other name, including an empty one, gives Front.
                        fp.Side = layerName.StartsWith("B.", StringComparison.Ordinal) ? BoardSide.Back : BoardSide.Front;
                        break;
                    case "at":
                        fp.Position = ParseXy(child);
                        // Orientation is overwritten only when the at token carries an angle;
                        // otherwise the footprint keeps its existing orientation.
                        if (TryParseOptionalAtOrientation(child, out var footprintOrientation))
                            fp.Orientation = footprintOrientation;
                        break;
                    case "uuid":
                    case "tstamp":
                        fp.Id = ParseUuid(child);
                        break;
                    case "locked":
                        fp.IsLocked = ParseMaybeAbsentBool(child);
                        break;
                    case "placed":
                        fp.IsPlaced = ParseMaybeAbsentBool(child);
                        break;
                    case "dnp":
                        fp.Dnp = ParseMaybeAbsentBool(child);
                        break;
                    case "descr":
                        fp.Description = GetString(child, 1);
                        fp.HasDescriptionToken = true;
                        break;
                    case "tags":
                        fp.Tags = GetString(child, 1);
                        fp.HasTagsToken = true;
                        break;
                    case "path":
                        fp.Path = GetString(child, 1);
                        break;
                    case "sheetname":
                        fp.SheetName = GetString(child, 1);
                        break;
                    case "sheetfile":
                        fp.SheetFile = GetString(child, 1);
                        break;
                    case "units":
                        ParseFootprintUnits(child, fp, sourceText);
                        break;
                    case "attr":
                        ParseFootprintAttributes(child, fp);
                        fp.RawAttrText = sourceText is null ? null : SExprWriter.ToRawText(child, sourceText);
                        break;
                    case "net_tie_pad_groups":
                        // Only non-empty atom values become groups; list children have a null
                        // Value and are skipped.
                        for (int g = 1; g < child.Children.Count; g++)
                        {
                            var groupVal = child.Children[g].Value ?? "";
                            if (!string.IsNullOrEmpty(groupVal))
                                fp.NetTiePadGroups.Add(groupVal);
                        }
                        break;
                    case "private_layers":
                        // Order-preserving, duplicates allowed; unknown layer names are dropped.
                        for (int k = 1; k < child.Children.Count; k++)
                        {
                            var layerStr = child.Children[k].Value ?? "";
                            if (LayerNameMap.TryGetLayerId(layerStr, out var pl))
                                fp.PrivateLayers.Add(pl);
                        }
                        break;
                    case "clearance":
                        // A clearance that cannot be read as millimetres leaves Clearance unset
                        // and keeps the token raw instead.
                        if (TryParseNumericMmToIu(child, out var fpClear))
                            fp.Clearance = fpClear;
                        else
                            // Invalid Clearance token must remain inspectable
                            fp.UnknownTokens.Add(MakeUnknownStatic(child, sourceText));
                        break;
                    case "zone_connect":
                    case "zone_connection":
                        fp.ZoneConnection = ParsePadZoneConnection(child);
                        break;
                    case "thermal_width":
                        fp.ThermalSpokeWidth = ParseMmToIu(child);
                        break;
                    case "thermal_gap":
                        fp.ThermalGap = ParseMmToIu(child);
                        break;
                    case "solder_mask_margin":
                        fp.SolderMaskMargin = ParseMmToIu(child);
                        // The margin is stored as a typed value and also kept as a raw token. The
                        // typed value later feeds pad inheritance in
                        // ApplyFootprintPadMaskInheritance.
                        fp.UnknownTokens.Add(MakeUnknownStatic(child, sourceText));
                        break;
                    case "solder_paste_margin":
                        fp.SolderPasteMargin = ParseMmToIu(child);
                        fp.UnknownTokens.Add(MakeUnknownStatic(child, sourceText));
                        break;
                    case "solder_paste_ratio":
                    case "solder_paste_margin_ratio":
                        // Length-free ratio field.
                        fp.SolderPasteMarginRatio = ParseDouble(child);
                        fp.UnknownTokens.Add(MakeUnknownStatic(child, sourceText));
                        break;
                    case "property":
                        {
                            // Post-increment: the first property token gets ordinal 0, the second
                            // gets 1, and so on.
                            var ordinal = propertyOrdinal++;
                            hasPropertyAttribute = true;
                            ParseFootprintProperty(child, fp);
                            // Every property token is kept raw in PropertyNodes, whether or not it
                            // yields a placement text.
                            fp.PropertyNodes.Add(MakeUnknownStatic(child, sourceText));
                            var propText = ParsePropertyAsText(child, out var hasExplicitIdentity);
                            if (propText is not null)
                            {
                                fp.PropertyTexts.Add(propText);
                                // Texts with a uuid or tstamp keep their parsed id. The rest wait
                                // for surrogate ids, which can only be computed after the
                                // footprint's own id has been read, since that may appear later.
                                if (!hasExplicitIdentity)
                                    pathBSynthetics.Add((propText, ordinal, GetString(child, 1)));
                            }
                            break;
                        }
                    case "pad":
                        {
                            var parsedPad = ParsePadStatic(child, sourceText, resolveNetName);
                            // The raw text is captured alongside the parsed pad. Pad coordinates
                            // are still footprint-local here; they are moved to board coordinates
                            // after the loop.
                            parsedPad.RawSExpr = MakeUnknownStatic(child, sourceText).RawText;
                            fp.Pads.Add(parsedPad);
                            break;
                        }
                    case "fp_line":
                    case "fp_rect":
                    case "fp_poly":
                    case "fp_circle":
                    case "fp_arc":
                    case "fp_curve":
                        {
                            // fp_line and any keyword not listed map to Line.
                            var shapeType = child.Keyword switch
                            {
                                "fp_rect" => ShapeType.Rectangle,
                                "fp_circle" => ShapeType.Circle,
                                "fp_arc" => ShapeType.Arc,
                                "fp_curve" => ShapeType.Bezier,
                                "fp_poly" => ShapeType.Polygon,
                                _ => ShapeType.Line,
                            };
                            var graphic = ParseGraphicShapeStatic(child, shapeType, sourceText, resolveNetName);
                            graphic.RawSExpr = MakeUnknownStatic(child, sourceText).RawText;
                            fp.Graphics.Add(graphic);
                            break;
                        }
                    case "embedded_fonts":
                        fp.EmbeddedFonts = ParseYesNoValue(GetString(child, 1));
                        break;
                    case "embedded_files":
                        ParseEmbeddedFiles(child, fp.EmbeddedFiles, sourceText);
                        break;
                    case "tedit":
                        // discardTedit mode drops the timestamp token instead of echoing it.
                        if (!discardTedit)
                            fp.UnknownTokens.Add(MakeUnknownStatic(child, sourceText));
                        break;
                    case "stackup":
                        fp.UnknownTokens.Add(MakeUnknownStatic(child, sourceText));
                        break;
                    case "duplicate_pad_numbers_are_jumpers":
                        fp.DuplicatePadNumbersAreJumpers = ParseMaybeAbsentBool(child);
                        break;
                    case "jumper_pad_groups":
                        ParseJumperPadGroups(child, fp.JumperPadGroups);
                        break;
                    case "component_classes":
                        ParseComponentClasses(child, fp.ComponentClasses);
                        break;
                    case "group":
                        // Preserve as unknown token so the full footprint round-trips
                        // until group structure is modeled.
                        fp.UnknownTokens.Add(MakeUnknownStatic(child, sourceText));
                        break;
                    case "point":
                        // Point anchor token, preserved raw
                        fp.UnknownTokens.Add(MakeUnknownStatic(child, sourceText));
                        // Records whether a point token arrived before any pad. With several point
                        // tokens, the last one decides.
                        fp.PointTokensPrecedePads = fp.Pads.Count == 0;
                        break;
                    case "image":
                        // Legal at footprint level; preserved raw.
                        fp.UnknownTokens.Add(MakeUnknownStatic(child, sourceText));
                        break;
                    case "barcode":
                        fp.Graphics.Add(ParseBarcode(child));
                        break;
                    case "fp_text_box":
                        // Without a text-box callback, the token is still preserved, only
                        // unparsed.
                        if (parseTextBox is not null)
                            fp.Graphics.Add(parseTextBox(child));
                        else
                            fp.UnknownTokens.Add(MakeUnknownStatic(child, sourceText));
                        break;
                    case "table":
                        fp.Graphics.Add(ParseTable(child, sourceText));
                        break;
                    case "fp_text":
                        {
                            var textType = GetString(child, 1);
                            var text = ParseFpTextStatic(child, sourceText);
                            // Reference and value texts update the plain Reference/Value strings.
                            // A property token parsed later overwrites these strings, and the
                            // reverse is also true.
                            if (string.Equals(textType, "reference", StringComparison.Ordinal))
                            {
                                text.FpTextKind = FpTextKind.Reference;
                                // Backward-compatible string mirror
                                fp.Reference = GetString(child, 2);
                                // Mirror kept as a property text for legacy footprints
                                var refMirror = ClonePcbText(text);
                                syntheticText.Add(refMirror);
                                text.RawSExpr = MakeUnknownStatic(child, sourceText).RawText;
                            }
                            else if (string.Equals(textType, "value", StringComparison.Ordinal))
                            {
                                text.FpTextKind = FpTextKind.Value;
                                // Backward-compatible string mirror
                                fp.Value = GetString(child, 2);
                                var valMirror = ClonePcbText(text);
                                syntheticText.Add(valMirror);
                                text.RawSExpr = MakeUnknownStatic(child, sourceText).RawText;
                            }
                            else
                            {
                                text.RawSExpr = MakeUnknownStatic(child, sourceText).RawText;
                            }
                            fp.Graphics.Add(text);
                            break;
                        }
                    case "variant":
                        fp.Variants.Add(ParseFootprintVariant(child));
                        break;
                    case "dimension":
                        fp.Graphics.Add(ParseDimensionStatic(child, sourceText));
                        break;
                    case "model":
                        {
                            var m = ParseModel3D(child);
                            // Capture raw text for exact round-trip
                            m.RawSExpr = MakeUnknownStatic(child, sourceText).RawText;
                            fp.Models.Add(m);
                            break;
                        }
                    case "zone":
                        // Without a zone callback, the zone is still preserved raw.
                        if (parseZone is not null)
                            fp.Zones.Add(parseZone(child));
                        else
                            fp.UnknownTokens.Add(MakeUnknownStatic(child, sourceText));
                        break;
                    case "autoplace_cost180":
                    case "autoplace_cost90":
                        // Legacy autoplace costs are ignored
                        break;
                    // Keywords with no case here, such as thermal_bridge_width, end up raw. They
                    // can still advance the grammar phase below.
                    default:
                        // Keep other tokens inspectable
                        fp.UnknownTokens.Add(MakeUnknownStatic(child, sourceText));
                        break;
                }
                // Phase-boundary marking
                for (int u = fpUnknownMark; u < fp.UnknownTokens.Count; u++)
                {
                    var done = fp.UnknownTokens[u];
                    // Tokens added for this child get the phase that was current before this child
                    // is applied. A pad token's raw record is therefore tagged with the phase
                    // before PostPad.
                    done.Phase = child.Keyword is "embedded_fonts" or "embedded_files"
                        ? SExprPhase.Unspecified : grammarPhase;
                }
                // Each keyword names a target phase, and Later combines it with the current phase.
                // Keywords not listed leave the phase unchanged.
                grammarPhase = child.Keyword switch
                {
                    "descr" or "tags" => Later(grammarPhase, SExprPhase.Early),
                    "property" or "fp_text" => Later(grammarPhase, SExprPhase.Mid),
                    "attr" or "clearance" or "zone_connect" or "zone_connection"
                        or "thermal_width" or "thermal_gap"
                        or "thermal_bridge_width" or "thermal_bridge_angle"
                        or "net_tie_pad_groups" or "private_layers"
                        or "duplicate_pad_numbers_are_jumpers"
                        or "jumper_pad_groups" or "component_classes"
                        or "fp_line" or "fp_rect" or "fp_poly" or "fp_circle"
                        or "fp_arc" or "fp_curve" or "fp_text_box"
                            => Later(grammarPhase, SExprPhase.PrePad),
                    "pad" => Later(grammarPhase, SExprPhase.PostPad),
                    _ => grammarPhase
                };
            }
        }

        // Assign deterministic surrogate ids to property texts without explicit identity,
        // derived from footprint id + token ordinal.
        foreach (var (text, ordinal, keyword) in pathBSynthetics)
            text.Id = CreateFootprintPropertyTextSurrogateId(fp.Id, ordinal, keyword, text.FpTextKind, text.Value);

        // Legacy save (no property blocks): use the Reference/Value fp_text mirrors
        // as property texts.
        if (!hasPropertyAttribute && syntheticText.Count > 0)
        {
            // Mirrors keep the order in which their fp_text tokens appeared.
            foreach (var syn in syntheticText)
                fp.PropertyTexts.Add(syn);
        }

        // Transform pads from local to absolute coordinates
        foreach (var pad in fp.Pads)
        {
            // Until this point AbsolutePosition holds the footprint-local offset as parsed; the
            // original is kept before it is overwritten.
            pad.SourceRelativePosition = pad.AbsolutePosition;
            pad.AbsolutePosition = fp.Position + Vector2L.Rotate(pad.AbsolutePosition, fp.Orientation);
            // A zero footprint orientation leaves pad orientations as parsed. Otherwise the
            // footprint angle is subtracted: for example, a pad at 90 on a footprint at 90 becomes
            // 0.
            if (fp.Orientation.Degrees != 0)
            {
                pad.Orientation = new Angle(pad.Orientation.Degrees - fp.Orientation.Degrees);
            }
        }

        // Transform graphic shapes from footprint-local to board coordinates
        foreach (var shape in fp.Graphics.OfType<Shape>())
        {
            shape.PlaceOnFootprint(fp.Position, fp.Orientation);
        }

        foreach (var txt in fp.Graphics.OfType<PcbText>())
        {
            txt.PlaceOnFootprint(fp.Position, fp.Orientation);
        }

        foreach (var textBox in fp.Graphics.OfType<PcbTextBox>())
        {
            textBox.PlaceOnFootprint(fp.Position, fp.Orientation);
        }

        foreach (var barcode in fp.Graphics.OfType<PcbBarcode>())
        {
            barcode.PlaceOnFootprint(fp.Position, fp.Orientation);
        }

        foreach (var dim in fp.Graphics.OfType<Dimension>())
        {
            dim.PlaceOnFootprint(fp.Position, fp.Orientation);
        }

        // Property texts are a separate list from Graphics, so they are placed here even when they
        // are mirror clones of fp_text graphics.
        foreach (var textNode in fp.PropertyTexts)
        {
            textNode.PlaceOnFootprint(fp.Position, fp.Orientation);
        }

        // Pads without their own mask/paste margins inherit the footprint's values.
        ApplyFootprintPadMaskInheritance(fp);

        return fp;
    }

    /// <summary>
    /// Runs after pads are parsed and placed. For each of solder mask margin, paste margin and
    /// paste margin ratio, a footprint value fills only the front and back slots that the pad left
    /// null. The matching Inherited flag records that the value came from the footprint. Values the
    /// pad already set are never overwritten. When the footprint value is null, nothing changes.
    /// </summary>
    private static void ApplyFootprintPadMaskInheritance(Footprint fp)
    {
        foreach (var pad in fp.Pads)
        {
            var ps = pad.Padstack;
            if (fp.SolderMaskMargin is { } fpMargin)
            {
                if (ps.FrontMask.SolderMaskMargin is null)
                {
                    ps.FrontMask.SolderMaskMargin = fpMargin;
                    pad.FrontSolderMaskMarginInherited = true;
                }
                if (ps.BackMask.SolderMaskMargin is null)
                {
                    ps.BackMask.SolderMaskMargin = fpMargin;
                    pad.BackSolderMaskMarginInherited = true;
                }
            }
            if (fp.SolderPasteMargin is { } fpPaste)
            {
                if (ps.FrontMask.SolderPasteMargin is null)
                {
                    ps.FrontMask.SolderPasteMargin = fpPaste;
                    pad.FrontSolderPasteMarginInherited = true;
                }
                if (ps.BackMask.SolderPasteMargin is null)
                {
                    ps.BackMask.SolderPasteMargin = fpPaste;
                    pad.BackSolderPasteMarginInherited = true;
                }
            }
            if (fp.SolderPasteMarginRatio is { } fpPasteRatio)
            {
                if (ps.FrontMask.SolderPasteMarginRatio is null)
                {
                    ps.FrontMask.SolderPasteMarginRatio = fpPasteRatio;
                    pad.FrontSolderPasteMarginRatioInherited = true;
                }
                if (ps.BackMask.SolderPasteMarginRatio is null)
                {
                    ps.BackMask.SolderPasteMarginRatio = fpPasteRatio;
                    pad.BackSolderPasteMarginRatioInherited = true;
                }
            }
        }
    }

    /// <summary>
    /// Parse a placement text item from a footprint `property` token.
    /// Produces Reference/Value/user PcbText items; hidden or layer-less
    /// properties yield null.
    /// </summary>
    private static PcbText? ParsePropertyAsText(SExprNode node, out bool hasExplicitIdentity)
    {
        // Set before any early return, so callers always get a defined value.
        hasExplicitIdentity = false;
        var value = GetString(node, 2);
        // An empty or missing value (child 2) yields no text, even when the token has a layer and
        // position.
        if (string.IsNullOrEmpty(value))
            return null; // skip empty property values

        var propName = GetString(node, 1);
        // Only the exact names Reference and Value are special; every other property name becomes
        // a user text.
        var baseKind = propName switch
        {
            "Reference" => FpTextKind.Reference,
            "Value" => FpTextKind.Value,
            _ => FpTextKind.User,
        };
        var text = new PcbText
        {
            Value = value,
            FpTextKind = baseKind,
            // No synthetic Guid until ids are finalized
        };

        bool isHidden = false;
        bool hasLayerToken = false;
        bool hasEffects = false;

        // Children 1 and 2 are the name and value atoms, so sub-tokens start at child 3; bare
        // atoms there are ignored.
        for (int i = 3; i < node.Children.Count; i++)
        {
            var child = node.Children[i];
            if (!child.IsList) continue;

            switch (child.Keyword)
            {
                case "at":
                    // This position is footprint-local. It is moved to board coordinates later by
                    // the caller's PlaceOnFootprint pass.
                    text.AbsolutePosition = ParseXy(child);
                    // Property-text rotation lives in the property's own at token;
                    // a trailing unlocked sub-token disables keep-upright.
                    if (TryParseOptionalAtOrientation(child, out var propOrientation,
                        out var propSourceAngleText))
                    {
                        text.Orientation = propOrientation;
                        text.HasExplicitOrientation = true;
                        text.SourceAngleText = propSourceAngleText;
                    }
                    if (ContainsUnlockedToken(child))
                        text.IsKeepUpright = false;
                    break;
                case "layer":
                    text.Layer = ParseLayer(child);
                    hasLayerToken = true;
                    break;
                case "unlocked":
                    // Either form of unlocked, a sub-token inside at or a separate token, turns
                    // keep-upright off. Neither can turn it back on.
                    if (ParseUnlockedYes(child))
                        text.IsKeepUpright = false;
                    break;
                case "hide":
                    {
                        // Only the literal "yes" hides the text; any other value counts as shown.
                        // A later hide token overrides an earlier one.
                        var hideBool = GetString(child, 1) == "yes";
                        isHidden = hideBool;
                        text.IsHidden = hideBool;
                        break;
                    }
                case "uuid":
                case "tstamp":
                    text.Id = ParseUuid(child);
                    hasExplicitIdentity = true;
                    break;
                case "effects":
                    ParseTextEffects(child, text,
                        convertLegacyDefaultScalarsToMm: true,
                        applyLegacyKnockoutOutline: false);
                    hasEffects = true;
                    break;
                case "render_cache":
                    // The cache factory captures this text, so the cache is tied to it.
                    text.RenderCache = ParseRenderCache(child, contours =>
                        Model.TextRenderCache.For(text, contours));
                    break;
            }
        }

        // Legacy defaults are applied before the visibility check, based on whether an effects
        // token was present.
        ApplyLegacyFootprintTextDefaultsIfNeeded(text, hasEffects);

        // Hidden texts and texts without a layer are dropped, even after all their sub-tokens were
        // parsed.
        if (isHidden || !hasLayerToken)
            return null;

        return text;
    }

    /// <summary>
    /// Deterministic surrogate id for a footprint property text without an explicit uuid,
    /// derived from footprint id + source property ordinal + property name + kind + value.
    /// </summary>
    private static Guid CreateFootprintPropertyTextSurrogateId(Guid footprintId,
        int propertyOrdinal, string propertyName, FpTextKind kind, string value)
    {
        // Each field is separated by "|", and the name and value are written with a length prefix.
        // For example, name "Ref" becomes "3:Ref", so a name or value that itself contains "|"
        // cannot shift the field boundaries. The same inputs always give the same id.
        var material = string.Create(CultureInfo.InvariantCulture,
            $"pcba-footprint-property-text-v1|{footprintId:D}|{propertyOrdinal}|{propertyName.Length}:{propertyName}|{(int)kind}|{value.Length}:{value}");
        // Only the first 16 bytes of the SHA-256 digest are used. AsSpan writes into the digest
        // array itself, so the bit changes below affect the bytes passed to the Guid.
        var hash = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(material)).AsSpan(0, 16);
        // Version-8 (custom) and variant bits
        hash[6] = (byte)((hash[6] & 0x0F) | 0x80);
        // Keeps the low six bits and sets the top two to binary 10. For example, 0xFF becomes
        // 0xBF.
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        // bigEndian: true reads the bytes in the order they appear in the span, so byte 6 holds
        // the version nibble of the textual form.
        return new Guid(hash, bigEndian: true);
    }

    private static PcbText ClonePcbText(PcbText source)
    {
        // The clone keeps the same Id as its source. This means a legacy mirror and its fp_text
        // share an id.
        var clone = new PcbText
        {
            Id = source.Id,
            Layer = source.Layer,
            FpTextKind = source.FpTextKind,
            Value = source.Value,
            AbsolutePosition = source.AbsolutePosition,
            SourceRelativePosition = source.SourceRelativePosition,
            Orientation = source.Orientation,
            HasExplicitOrientation = source.HasExplicitOrientation,
            SourceAngleText = source.SourceAngleText,
            UsesLegacyEffectDefaults = source.UsesLegacyEffectDefaults,
            TextHeight = source.TextHeight,
            TextWidth = source.TextWidth,
            StrokeWidth = source.StrokeWidth,
            IsBold = source.IsBold,
            IsItalic = source.IsItalic,
            IsMirrored = source.IsMirrored,
            IsKeepUpright = source.IsKeepUpright,
            JustifyH = source.JustifyH,
            JustifyV = source.JustifyV,
            FontFace = source.FontFace,
            LineSpacing = source.LineSpacing,
            IsKnockout = source.IsKnockout,
            IsHidden = source.IsHidden,
        };
        // The render cache is cloned and the line-bounds list is copied into a new list.
        // ExactStrokeBounds is assigned as is.
        clone.RenderCache = source.RenderCache?.Clone();
        clone.RenderCacheIsExactPlotContour = source.RenderCacheIsExactPlotContour;
        clone.ExactStrokeBounds = source.ExactStrokeBounds;
        clone.ExactStrokeLineBounds = source.ExactStrokeLineBounds?.ToList();
        return clone;
    }

    /// <summary>
    /// Parse the footprint `units` token, each child `(unit (name A) (pins 1 2 3))`,
    /// into the footprint's unit infos.
    /// </summary>
    private static void ParseFootprintUnits(SExprNode node, Footprint fp, string? sourceText = null)
    {
        // Child 0 is the units keyword. Atoms and any list other than unit are skipped, and each
        // unit is added in source order.
        for (int i = 1; i < node.Children.Count; i++)
        {
            var child = node.Children[i];
            if (!child.IsList) continue;
            if (child.Keyword != "unit") continue;

            var unit = new FootprintUnitInfo
            {
                RawText = sourceText is null ? null : SExprWriter.ToRawText(child, sourceText),
            };
            for (int j = 1; j < child.Children.Count; j++)
            {
                var sub = child.Children[j];
                if (!sub.IsList) continue;
                switch (sub.Keyword)
                {
                    case "name":
                        unit.Name = GetString(sub, 1);
                        break;
                    case "pins":
                        for (int k = 1; k < sub.Children.Count; k++)
                        {
                            // Pin atoms are kept as strings in source order; list children have a
                            // null Value and are skipped.
                            var pv = sub.Children[k].Value;
                            if (pv is not null)
                                unit.Pins.Add(pv);
                        }
                        break;
                }
            }
            fp.UnitInfos.Add(unit);
        }
    }

    private static void ParseFootprintAttributes(SExprNode node, Footprint fp)
    {
        // Flags are only ever set to true, never cleared, so repeated or combined attr tokens
        // accumulate.
        for (int i = 1; i < node.Children.Count; i++)
        {
            string attr;
            // List children and non-string values become "", which matches no case and is ignored.
            if (node.Children[i].Value is string strVal) attr = strVal;
            else attr = "";
            switch (attr)
            {
                case "smd": fp.IsSmd = true; break;
                case "through_hole": fp.IsThroughHole = true; break;
                case "board_only": fp.IsBoardOnly = true; break;
                case "exclude_from_pos_files": fp.ExcludeFromPosFiles = true; break;
                case "exclude_from_bom": fp.ExcludeFromBom = true; break;
                case "allow_missing_courtyard": fp.AllowMissingCourtyard = true; break;
                case "allow_soldermask_bridges": fp.AllowSoldermaskBridges = true; break;
                case "dnp": fp.Dnp = true; break;
                // virtual sets both exclusion flags and no flag of its own.
                case "virtual": fp.ExcludeFromPosFiles = true; fp.ExcludeFromBom = true; break;
            }
        }
    }

    private static void ParseFootprintProperty(SExprNode node, Footprint fp)
    {
        // Child 1 is the property name and child 2 is its value.
        var propName = GetString(node, 1);
        var propValue = GetString(node, 2);
        switch (propName)
        {
            // Reference and Value go to dedicated fields and never appear in Fields.
            case "Reference": fp.Reference = propValue; break;
            case "Value": fp.Value = propValue; break;
            // Any other name goes into Fields. A repeated name keeps the last value.
            default: fp.Fields[propName] = propValue; break;
        }
    }
}
