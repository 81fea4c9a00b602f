using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Rendering;

/// <summary>
/// One schematic text to draw in the stroke font: its string, anchor and pose, glyph size and pen
/// width in schematic IU (a pen width of 0 takes the font's default for the size).
/// </summary>
public sealed record SchematicStrokeTextRequest(
    string Text,
    Vector2L Anchor,
    double OrientationDegrees,
    TextJustifyH JustifyH,
    TextJustifyV JustifyV,
    long TextHeightIu,
    long TextWidthIu,
    long StrokeWidthIu,
    bool Bold,
    bool Italic,
    bool Mirrored);

/// <summary>
/// The ink of one stroke text: the outline of each drawn line's measured box as pen segments of
/// <see cref="StrokeWidthIu"/>, and <see cref="InkBounds"/>, the lines' box grown by half the pen.
/// </summary>
public sealed record SchematicStrokeTextPrimitive(
    Vector2L Anchor,
    SchematicStrokeTextGeometry.Pose Pose,
    long TextHeightIu,
    long TextWidthIu,
    long StrokeWidthIu,
    ImmutableArray<(Vector2L Start, Vector2L End)> Segments,
    Box2L InkBounds);

/// <summary>Builds the ink of schematic stroke texts.</summary>
public static class SchematicStrokeTextGeometry
{
    /// <summary>The angle, justification and mirror a text is drawn with.</summary>
    public sealed record Pose(double OrientationDegrees, TextJustifyH JustifyH, TextJustifyV JustifyV, bool Mirror);

    /// <summary>Why a text has no ink: a code and the detail of the request.</summary>
    public sealed record Failure(string Code, string Detail);

    /// <summary>
    /// The pose a symbol field is drawn with: its angle turned with the symbol and folded to 0 or 90
    /// (KiCad never draws field text upside down), and its justification flipped along an axis the
    /// symbol's rotation or mirror turns against the drawn text. Field text is never drawn mirrored.
    /// </summary>
    public static Pose ResolveSymbolFieldPose(double fieldOrientation, double symbolOrientation,
        MirrorDirection symbolMirror, TextJustifyH justifyH, TextJustifyV justifyV)
    {
        double drawn = ((fieldOrientation + symbolOrientation) % 180 + 180) % 180;
        bool Reversed(Vector2L axis)
        {
            var d = Vector2L.Rotate(axis, fieldOrientation);
            if (symbolMirror is MirrorDirection.X or MirrorDirection.XY) d = new Vector2L(d.X, -d.Y);
            if (symbolMirror is MirrorDirection.Y or MirrorDirection.XY) d = new Vector2L(-d.X, d.Y);
            d = Vector2L.Rotate(d, symbolOrientation);
            var a = Vector2L.Rotate(axis, drawn);
            return (double)d.X * a.X + (double)d.Y * a.Y < 0;
        }
        return new Pose(
            drawn,
            Reversed(new Vector2L(1_000_000, 0)) ? Flip(justifyH) : justifyH,
            Reversed(new Vector2L(0, 1_000_000)) ? justifyV switch
            {
                TextJustifyV.Top => TextJustifyV.Bottom,
                TextJustifyV.Bottom => TextJustifyV.Top,
                var v => v,
            } : justifyV,
            false);
    }

    /// <summary>
    /// The ink of <paramref name="request"/>: each line measured with
    /// <see cref="Editing.SchematicItemOperations.MeasureStrokeTextWidth"/> and placed as
    /// <see cref="SchematicGeometry.TextBoxes"/> places text lines (a mirrored text runs the other
    /// way from its anchor); the pen is the request's, or a eighth of the height (a fifth when bold).
    /// False with a <paramref name="failure"/> when the text is blank or its size is not positive.
    /// </summary>
    public static bool TryBuild(SchematicStrokeTextRequest request,
        [NotNullWhen(true)] out SchematicStrokeTextPrimitive? primitive, out Failure? failure)
    {
        primitive = null;
        failure = null;
        if (string.IsNullOrWhiteSpace(request.Text))
        {
            failure = new Failure("EmptyText", "the text has no glyph to draw");
            return false;
        }
        if (request.TextHeightIu <= 0 || request.TextWidthIu <= 0)
        {
            failure = new Failure("InvalidSize", $"glyph size {request.TextWidthIu} x {request.TextHeightIu} IU");
            return false;
        }

        long stroke = request.StrokeWidthIu > 0
            ? request.StrokeWidthIu
            : (long)Math.Round(request.TextHeightIu / (request.Bold ? 5.0 : 8.0));
        var pose = new Pose(request.OrientationDegrees,
            request.Mirrored ? Flip(request.JustifyH) : request.JustifyH, request.JustifyV, request.Mirrored);
        var lines = SchematicGeometry.TextLineBoxes(request.Text, request.Anchor, pose.OrientationDegrees,
                request.TextWidthIu, request.TextHeightIu, pose.JustifyH, pose.JustifyV)
            .Where(b => b.Width > 0 && b.Height > 0)
            .ToList();
        var segments = ImmutableArray.CreateBuilder<(Vector2L Start, Vector2L End)>(lines.Count * 4);
        foreach (var b in lines)
        {
            Vector2L topLeft = b.Position, topRight = new(b.Right, b.Top);
            Vector2L bottomRight = new(b.Right, b.Bottom), bottomLeft = new(b.Left, b.Bottom);
            segments.Add((topLeft, topRight));
            segments.Add((topRight, bottomRight));
            segments.Add((bottomRight, bottomLeft));
            segments.Add((bottomLeft, topLeft));
        }
        primitive = new SchematicStrokeTextPrimitive(request.Anchor, pose, request.TextHeightIu, request.TextWidthIu,
            stroke, segments.MoveToImmutable(),
            lines.Aggregate((a, b) => a.Union(b)).Inflate((stroke + 1) / 2));
        return true;
    }

    static TextJustifyH Flip(TextJustifyH justifyH) => justifyH switch
    {
        TextJustifyH.Left => TextJustifyH.Right,
        TextJustifyH.Right => TextJustifyH.Left,
        var h => h,
    };
}
