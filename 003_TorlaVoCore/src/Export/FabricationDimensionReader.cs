/*
 * Builds a FabricationDimensionObservation by re-parsing the dimension's stored s-expression, so
 * the result records what the file actually wrote, including which optional keys were present.
 * TryRead reads the style, the lock flag and the per-type facts first. Then, for every kind except
 * a centre mark, it reads the text and format. When the label shows a measurement (not a leader
 * and no override), it rebuilds the expected label from Measure through
 * FabricationDimensionFormatter. It then records whether the shown text equals that label with a
 * dot or with a comma. Flag and Mm are the shared readers for optional keys.
 */
using System.Diagnostics.CodeAnalysis;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Export;

/// <summary>
/// Reads a board dimension's facts from the s-expression it was written as (KiCad 7 to 9):
/// <c>(dimension (type …) (layer …) (uuid …) (pts …) (height …) (orientation …) (leader_length …)
/// (gr_text "shown" (at x y angle) (effects (font (size h w) (thickness t))))
/// (format (prefix …) (suffix …) (units 0..3) (units_format 0..2) (precision …) (override_value …) suppress_zeroes)
/// (style (thickness …) (arrow_length …) (text_position_mode 0..2) (arrow_direction …) (extension_height …)
/// (extension_offset …) (text_frame 0..3) keep_text_aligned))</c>.
/// </summary>
static class FabricationDimensionReader
{
    /// <summary>
    /// False with the <paramref name="reason"/> when the dimension was not read from a file, has an
    /// unknown type or too few points, lacks its text, or leaves its units automatic with no
    /// <paramref name="effectiveAutomaticUnits"/> to show them in.
    /// </summary>
    internal static bool TryRead(Dimension dimension, DimensionUnits? effectiveAutomaticUnits,
        [NotNullWhen(true)] out FabricationDimensionObservation? observation, out string reason)
    {
        observation = null;
        reason = "";
        // Only a dimension loaded from a file carries RawSExpr. Style, format and text come from
        // it, while the type, points, id and layer come from the model object.
        if (dimension.RawSExpr is null)
        {
            reason = "The dimension carries no source form to read.";
            return false;
        }
        var node = SExprParser.Parse(dimension.RawSExpr);
        // Any type string other than these five is unsupported.
        var kind = dimension.DimensionType switch
        {
            "aligned" => FabricationDimensionKind.Aligned,
            "orthogonal" => FabricationDimensionKind.Orthogonal,
            "radial" => FabricationDimensionKind.Radial,
            "leader" => FabricationDimensionKind.Leader,
            "center" => (FabricationDimensionKind?)FabricationDimensionKind.Center,
            _ => null,
        };
        // A supported type still needs at least two absolute points.
        if (kind is null || dimension.AbsolutePoints.Count < 2)
        {
            reason = $"The dimension type '{dimension.DimensionType}' or its points are not supported.";
            return false;
        }
        // Only the first two points are used; any further points are ignored.
        var (start, end) = (dimension.AbsolutePoints[0], dimension.AbsolutePoints[1]);
        var style = node.FindChild("style");
        // A missing style key falls back to the given default.
        long StyleMm(string key, long fallback) => style?.FindChild(key) is { } child ? KicadPcbParser.ParseMmToIu(child) : fallback;
        // StyleInt truncates the parsed number toward zero.
        int StyleInt(string key, int fallback) => style?.FindChild(key) is { } child ? (int)KicadPcbParser.ParseDouble(child) : fallback;
        // An absent keep_text_aligned reads as false, and the second flag records that it was not
        // written.
        var keepAligned = Flag(style, "keep_text_aligned");
        // Any arrow_direction other than "outward" reads as Inward, and an absent one stays null.
        // Text position codes 1 and 2 map to Inline and Manual, anything else to Outside.
        var styleObservation = new FabricationDimensionStyleObservation(
            StyleMm("thickness", 0), StyleMm("arrow_length", 0), StyleMm("extension_offset", 0),
            style?.FindChild("arrow_direction") is { } direction
                ? KicadPcbParser.GetString(direction, 1) == "outward" ? DimensionArrowDirection.Outward : DimensionArrowDirection.Inward
                : null,
            StyleInt("text_position_mode", 0) switch { 1 => DimensionTextPosition.Inline, 2 => DimensionTextPosition.Manual, _ => DimensionTextPosition.Outside },
            keepAligned ?? false, keepAligned.HasValue);
        // Null when absent, so the observation can tell an unwritten lock flag from a false one.
        var locked = Flag(node, "locked");

        // A missing height reads as 0, with HasExplicitHeight keeping the two cases apart. A
        // missing orientation reads as 0, which is horizontal. Leader frame codes 1 to 3 name a
        // border and any other code means none. A centre mark carries no facts.
        FabricationDimensionTypeFacts facts = kind switch
        {
            FabricationDimensionKind.Aligned => new FabricationAlignedDimensionFacts(
                Mm(node, "height"), StyleMm("extension_height", 0), node.FindChild("height") is not null),
            FabricationDimensionKind.Orthogonal => new FabricationOrthogonalDimensionFacts(
                Mm(node, "height"), StyleMm("extension_height", 0),
                node.FindChild("orientation") is { } orientation ? (int)KicadPcbParser.ParseDouble(orientation) : 0,
                node.FindChild("height") is not null),
            FabricationDimensionKind.Radial => new FabricationRadialDimensionFacts(Mm(node, "leader_length")),
            FabricationDimensionKind.Leader => new FabricationLeaderDimensionFacts(StyleInt("text_frame", 0) switch
            {
                1 => DimensionTextBorder.Rectangle,
                2 => DimensionTextBorder.Circle,
                3 => DimensionTextBorder.Roundrect,
                _ => DimensionTextBorder.None,
            }),
            _ => new FabricationCenterDimensionFacts(),
        };

        FabricationDimensionTextObservation? text = null;
        FabricationDimensionFormatObservation? format = null;
        // A centre mark has neither text nor format, so both stay null in its observation.
        if (kind != FabricationDimensionKind.Center)
        {
            var textNode = node.FindChild("gr_text");
            if (textNode is null)
            {
                reason = "The dimension has no text.";
                return false;
            }
            var at = textNode.FindChild("at");
            string? angleText = null;
            var angle = Angle.Zero;
            // The angle and its source spelling are kept only when "at" writes an orientation;
            // otherwise the angle is zero and the spelling null.
            bool explicitAngle = at is not null && KicadPcbParser.TryParseOptionalAtOrientation(at, out angle, out angleText);
            var font = textNode.FindChild("effects")?.FindChild("font");
            var size = font?.FindChild("size");
            // Without a font size the height defaults to 1_000_000 internal units. The width stays
            // null when size has no third value, and the stroke defaults to an eighth of the
            // height.
            long height = size is null ? 1_000_000 : KicadPcbParser.MmToIu(KicadPcbParser.GetString(size, 1));
            long? width = size?.GetChildValue(2) is { } w ? KicadPcbParser.MmToIu(w) : null;
            long stroke = font?.FindChild("thickness") is { } thickness ? KicadPcbParser.ParseMmToIu(thickness) : height / 8;
            // Records which id keyword the file used; "uuid" wins when both appear and is assumed
            // when neither does.
            var keyword = node.FindChild("uuid") is not null ? "uuid" : node.FindChild("tstamp") is not null ? "tstamp" : "uuid";
            string shown = KicadPcbParser.GetString(textNode, 1);
            // A text with no layer or no position inherits the dimension's layer or its first
            // point.
            text = new FabricationDimensionTextObservation(dimension.Id, keyword,
                textNode.FindChild("layer") is { } textLayer ? KicadPcbParser.ParseLayer(textLayer) : dimension.Layer,
                at is null ? start : KicadPcbParser.ParseXy(at), angle, explicitAngle, explicitAngle ? angleText : null,
                height, width, stroke, shown);

            var formatNode = node.FindChild("format");
            // Units default to code 2, millimetres. Code 3 or any other code leaves the units
            // automatic, and they are then taken from effectiveAutomaticUnits; if that is null
            // too, the read fails.
            int unitsCode = formatNode?.FindChild("units") is { } unitsNode ? (int)KicadPcbParser.ParseDouble(unitsNode) : 2;
            DimensionUnits? sourceUnits = unitsCode switch
            {
                0 => DimensionUnits.Inches,
                1 => DimensionUnits.Mils,
                2 => DimensionUnits.Millimeters,
                _ => null,
            };
            var effective = sourceUnits ?? effectiveAutomaticUnits;
            if (effective is not { } units)
            {
                reason = "The dimension leaves its units automatic and no units are given to show them in.";
                return false;
            }
            string Text(string key) => formatNode?.FindChild(key) is { } child ? KicadPcbParser.GetString(child, 1) : "";
            var suppress = Flag(formatNode, "suppress_zeroes");
            var overrideNode = formatNode?.FindChild("override_value");
            bool leader = kind == FabricationDimensionKind.Leader;
            // Only a non-leader without an override displays a measured value, so only then is the
            // label rebuilt and checked; a leader gets no measurement at all.
            bool proof = !leader && overrideNode is null;
            long? measured = leader ? null : Measure(facts, start, end);
            // Precision defaults to 4 and units_format to 1, a bare suffix; codes 0 and 2 choose
            // no suffix and a wrapped one.
            int precision = formatNode?.FindChild("precision") is { } precisionNode ? (int)KicadPcbParser.ParseDouble(precisionNode) : 4;
            var unitsFormat = (formatNode?.FindChild("units_format") is { } unitsFormatNode ? (int)KicadPcbParser.ParseDouble(unitsFormatNode) : 1) switch
            {
                0 => DimensionUnitsFormat.NoSuffix,
                2 => DimensionUnitsFormat.WrapSuffix,
                _ => DimensionUnitsFormat.BareSuffix,
            };
            // Example: a 12_345_678 nm span in millimetres at precision 4, with a bare suffix and
            // no prefix, is expected as "12.3457 mm" or "12,3457 mm".
            var expected = proof
                ? FabricationDimensionFormatter.Format(measured!.Value, units, precision, suppress ?? false, unitsFormat, Text("prefix"), Text("suffix"))
                : null;
            // Matching is exact string equality; any other shown text, even with different
            // spacing, counts as Disagrees.
            var agreement = expected is null ? FabricationDimensionShownTextAgreement.NotACheckedUnitBearingDisplay
                : shown == expected.DotDecimal ? FabricationDimensionShownTextAgreement.DotDecimalAndMeasured
                : shown == expected.CommaDecimal ? FabricationDimensionShownTextAgreement.CommaDecimalAndMeasured
                : FabricationDimensionShownTextAgreement.Disagrees;
            // The resolved units fill both the units and the effective-units fields.
            format = new FabricationDimensionFormatObservation(Text("prefix"), Text("suffix"), units, units, unitsFormat,
                precision, suppress ?? false, suppress.HasValue, overrideNode is not null,
                overrideNode is null ? "" : KicadPcbParser.GetString(overrideNode, 1), measured,
                leader ? FabricationDimensionDisplayRole.LeaderText
                    : proof ? FabricationDimensionDisplayRole.MeasurementProof : FabricationDimensionDisplayRole.OverrideText,
                proof, agreement, expected?.DotDecimal, expected?.CommaDecimal);
        }

        // An absent locked flag reads as false, with HasExplicitLocked set to false.
        observation = new FabricationDimensionObservation(dimension.Id, dimension.Layer, locked ?? false, locked.HasValue,
            start, end, styleObservation, format, text, facts);
        return true;
    }

    /// <summary>
    /// An absent key reads as 0.
    /// </summary>
    static long Mm(SExprNode node, string key) => node.FindChild(key) is { } child ? KicadPcbParser.ParseMmToIu(child) : 0;

    /// <summary>A flag written bare (<c>locked</c>), as a list (<c>(locked)</c>) or with a value; null when absent.</summary>
    static bool? Flag(SExprNode? node, string key)
    {
        if (node is null) return null;
        // A bare atom equal to the key means true outright; only the list form is parsed for a
        // value.
        if (node.Children.Any(child => !child.IsList && !child.IsQuoted && child.Value == key)) return true;
        return node.FindChild(key) is { } list ? KicadPcbParser.ParseMaybeAbsentBool(list) : null;
    }

    /// <summary>
    /// The measured length: an orthogonal dimension's one axis, any other's distance rounded half
    /// up from the exact integer square root.
    /// </summary>
    static long Measure(FabricationDimensionTypeFacts facts, Vector2L start, Vector2L end)
    {
        // Orientation 0 measures |Δx|; any other orientation value measures |Δy|.
        if (facts is FabricationOrthogonalDimensionFacts orthogonal)
            return (FabricationDimensionOrientation)orthogonal.Orientation == FabricationDimensionOrientation.Horizontal
                ? Math.Abs(end.X - start.X) : Math.Abs(end.Y - start.Y);
        // The squares are taken in Int128 so that coordinates near the long range cannot overflow.
        // The double estimate is then stepped down or up to the exact floor square root.
        Int128 dx = end.X - start.X, dy = end.Y - start.Y, value = dx * dx + dy * dy;
        var root = (Int128)Math.Sqrt((double)value);
        while (root * root > value) root--;
        while ((root + 1) * (root + 1) <= value) root++;
        // Rounds half up without floating point: the result is root + 1 when (2·root + 1)² ≤
        // 4·value, that is, when root + ½ ≤ √value. Example: dx = dy = 2 gives value 8 and root 2,
        // and 25 ≤ 32, so the result is 3.
        var twice = root * 2 + 1;
        return (long)(twice * twice <= value * 4 ? root + 1 : root);
    }
}
