/*
 * Builds one Gerber layer in two phases: Draw, Flash and Region append commands to a body buffer,
 * then Finish wraps that body with attributes, the format header and the aperture list. Select
 * gives each distinct template string its own D code, created on first use. Every coordinate
 * passes through Point, which shifts by the origin and flips Y.
 */
using System.Globalization;
using System.Text;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Export;

/// <summary>
/// Writes one board layer as a Gerber X2 file (RS-274X, millimetres, 4.6 format so coordinates are
/// integer nanometres relative to the export origin with Y up): tracks and outline strokes as
/// draws with round apertures, pads as flashes (circle, obround or rectangle of the pad's copper
/// size widened by the layer's margin), filled zone polygons as regions.
/// </summary>
internal sealed class GerberLayerWriter
{
    private readonly StringBuilder _body = new();
    private readonly Dictionary<string, int> _apertures = new(StringComparer.Ordinal);
    private readonly List<string> _apertureDefinitions = [];
    private readonly Vector2L _origin;
    /// <summary>
    /// Starts at -1 so the first Select always writes its D code.
    /// </summary>
    private int _current = -1;

    internal GerberLayerWriter(Vector2L origin) => _origin = origin;

    internal void Draw(Vector2L start, Vector2L end, long width)
    {
        // Widths below 1000 nm become a 0.001 mm circle.
        Select(Invariant($"C,{Mm(Math.Max(width, 1_000))}"));
        _body.Append(Point(start)).Append("D02*\n").Append(Point(end)).Append("D01*\n");
    }

    internal void Flash(Vector2L position, PadShape shape, Vector2L size, Angle orientation)
    {
        // Width and height swap only at 90° or 270°, e.g. a 2×1 mm pad at 270° flashes as 1×2 mm.
        bool quarterTurn = Math.Abs(orientation.Normalize().Degrees % 180 - 90) < 1e-9;
        long width = quarterTurn ? size.Y : size.X, height = quarterTurn ? size.X : size.Y;
        if (width <= 0 || height <= 0) return;
        string template = shape switch
        {
            PadShape.Circle => Invariant($"C,{Mm(width)}"),
            PadShape.Oval => width == height ? Invariant($"C,{Mm(width)}") : Invariant($"O,{Mm(width)}X{Mm(height)}"),
            _ => Invariant($"R,{Mm(width)}X{Mm(height)}"),
        };
        Select(template);
        _body.Append(Point(position)).Append("D03*\n");
    }

    internal void Region(IReadOnlyList<Vector2L> outline)
    {
        if (outline.Count < 3) return;
        _body.Append("G36*\n").Append(Point(outline[0])).Append("D02*\n");
        // Appending the first point again closes the region contour.
        foreach (var point in outline.Skip(1).Append(outline[0]))
            _body.Append(Point(point)).Append("D01*\n");
        _body.Append("G37*\n");
    }

    internal string Finish(IEnumerable<string> attributes)
    {
        var text = new StringBuilder();
        foreach (var attribute in attributes)
            text.Append("%TF.").Append(attribute).Append("*%\n");
        // With format 4.6 in millimetres, one coordinate unit is a nanometre, so Point's raw
        // values need no scaling.
        text.Append("%FSLAX46Y46*%\n%MOMM*%\n%LPD*%\nG01*\nG75*\nG04 APERTURE LIST*\n");
        foreach (var definition in _apertureDefinitions)
            text.Append(definition).Append('\n');
        text.Append("G04 APERTURE END LIST*\n").Append(_body).Append("M02*\n");
        return text.ToString();
    }

    private void Select(string template)
    {
        if (!_apertures.TryGetValue(template, out int code))
        {
            // D codes start at 10, the first aperture number Gerber allows, so the first template
            // becomes D10.
            code = 10 + _apertures.Count;
            _apertures.Add(template, code);
            _apertureDefinitions.Add(Invariant($"%ADD{code}{template}*%"));
        }

        // A repeated template reuses its code and writes no new selection.
        if (code == _current) return;
        _current = code;
        _body.Append(Invariant($"D{code}*\n"));
    }

    private string Point(Vector2L point) =>
        Invariant($"X{checked(point.X - _origin.X)}Y{checked(-(point.Y - _origin.Y))}");

    /// <summary>
    /// Decimal division keeps exact digits, e.g. 1_500_000 nm gives "1.5".
    /// </summary>
    internal static string Mm(long nanometres) => (nanometres / 1_000_000m).ToString("0.######", CultureInfo.InvariantCulture);

    private static string Invariant(FormattableString text) => FormattableString.Invariant(text);
}
