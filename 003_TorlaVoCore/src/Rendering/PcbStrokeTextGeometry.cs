using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Rendering;

/// <summary>
/// Builds the stroke-font ink of board and footprint texts from KiCad's text box metrics: each
/// line as wide as its glyph advances at the text's glyph width
/// (<see cref="SchematicItemOperations.MeasureStrokeTextWidth"/>) and as tall as its glyph height,
/// lines 1.62 heights apart (times the text's line spacing), placed about the anchor by the
/// justification, mirrored for a mirrored text, turned by the drawn angle and drawn with the
/// text's pen. The segments are each line box's outline; the ink box holds them grown by half the pen.
/// </summary>
public static class PcbStrokeTextGeometry
{
    /// <summary>Distance between the baselines of two lines, per unit of text height (KiCad's interline pitch).</summary>
    const double LinePitch = 1.62;

    /// <summary>Why a text has no ink: a code and the detail of the text.</summary>
    public sealed record Failure(string Code, string Detail);

    /// <summary>
    /// The ink of a board text at its own angle. False with a <paramref name="failure"/> when it is
    /// blank or its size is not positive.
    /// </summary>
    public static bool TryBuild(PcbText text,
        [NotNullWhen(true)] out PcbStrokeTextPrimitive? primitive, out Failure? failure)
        => TryBuild(text, text.Orientation.Degrees, out primitive, out failure);

    /// <summary>
    /// The ink of a text of <paramref name="footprint"/>, drawn at <paramref name="drawAngle"/>:
    /// its angle, kept within (-90°, 90°] when the text keeps upright, as KiCad draws footprint text
    /// so that it never reads upside down. False with a <paramref name="failure"/> when the text is
    /// not the footprint's, is blank, or its size is not positive.
    /// </summary>
    public static bool TryBuildFootprintText(PcbText text, Footprint footprint, out Angle drawAngle,
        [NotNullWhen(true)] out PcbStrokeTextPrimitive? primitive, out Failure? failure)
    {
        drawAngle = text.Orientation;
        if (!footprint.PropertyTexts.Contains(text) && !footprint.Graphics.Contains(text))
        {
            primitive = null;
            failure = new Failure("NotOwned", $"text '{text.Value}' is not a text of {footprint.Reference}");
            return false;
        }
        double degrees = text.Orientation.Degrees;
        if (text.IsKeepUpright)
        {
            while (degrees > 90) degrees -= 180;
            while (degrees <= -90) degrees += 180;
        }
        drawAngle = new Angle(degrees);
        return TryBuild(text, degrees, out primitive, out failure);
    }

    /// <summary>
    /// The ink of a text that is drawn as measured here: a shown text in the stroke font (a text
    /// in another font face draws other ink), of <paramref name="owner"/> when given, else of the
    /// board; <paramref name="ink"/> is its ink box.
    /// </summary>
    public static bool TryBuildTrusted(PcbText text, Footprint? owner,
        [NotNullWhen(true)] out PcbStrokeTextPrimitive? primitive, out Box2L ink)
    {
        primitive = null;
        ink = default;
        if (text.IsHidden || !string.IsNullOrEmpty(text.FontFace)) return false;
        bool built = owner is null
            ? TryBuild(text, out primitive, out _)
            : TryBuildFootprintText(text, owner, out _, out primitive, out _);
        if (!built || primitive is null) return false;
        ink = primitive.InkBounds;
        return true;
    }

    static bool TryBuild(PcbText text, double degrees,
        [NotNullWhen(true)] out PcbStrokeTextPrimitive? primitive, out Failure? failure)
    {
        primitive = null;
        failure = null;
        if (string.IsNullOrWhiteSpace(text.Value))
        {
            failure = new Failure("EmptyText", "the text has no glyph to draw");
            return false;
        }
        if (text.TextHeight <= 0 || text.TextWidth <= 0)
        {
            failure = new Failure("InvalidSize", $"glyph size {text.TextWidth} x {text.TextHeight} nm");
            return false;
        }

        long height = text.TextHeight;
        long stroke = Math.Max(0, text.StrokeWidth);
        var lines = text.Value.Replace("\r", "").Split('\n');
        long pitch = (long)Math.Round(height * LinePitch * (text.LineSpacing ?? 1.0));
        long block = height + (lines.Length - 1) * pitch;
        long top = text.JustifyV switch
        {
            TextJustifyV.Top => 0,
            TextJustifyV.Bottom => -block,
            _ => -block / 2,
        };
        // Italic glyphs lean by an eighth of their height (KiCad's italic tilt).
        long lean = text.IsItalic ? height / 8 : 0;
        var segments = ImmutableArray.CreateBuilder<(Vector2L Start, Vector2L End)>();
        var points = new List<Vector2L>();
        for (int i = 0; i < lines.Length; i++)
        {
            long width = SchematicItemOperations.MeasureStrokeTextWidth(lines[i], text.TextWidth) + lean;
            if (width <= 0) continue;
            long left = text.JustifyH switch
            {
                TextJustifyH.Left => 0,
                TextJustifyH.Right => -width,
                _ => -width / 2,
            };
            long y = top + i * pitch;
            Vector2L[] corners = [new(left, y), new(left + width, y), new(left + width, y + height), new(left, y + height)];
            var placed = corners
                .Select(c => text.AbsolutePosition + Vector2L.Rotate(text.IsMirrored ? new Vector2L(-c.X, c.Y) : c, degrees))
                .ToArray();
            for (int k = 0; k < placed.Length; k++) segments.Add((placed[k], placed[(k + 1) % placed.Length]));
            points.AddRange(placed);
        }
        if (points.Count == 0)
        {
            failure = new Failure("EmptyText", "the text has no glyph to draw");
            return false;
        }
        var bounds = Box2L.FromCorners(
            new Vector2L(points.Min(p => p.X), points.Min(p => p.Y)),
            new Vector2L(points.Max(p => p.X), points.Max(p => p.Y)));
        primitive = new PcbStrokeTextPrimitive(text.Id, segments.ToImmutable(), stroke, bounds.Inflate((stroke + 1) / 2));
        return true;
    }
}
