/*
 * Turns one part definition's retained library files into two SVG previews held by a form with a
 * single selection. Read fetches the symbol and footprint bytes from the snapshot, checks each
 * against its content hash, parses them and hands the results to DrawSymbol and DrawFootprint.
 * Each drawer builds SVG elements through ShapePath and Mm while collecting the points its shapes
 * reach. Svg then sizes the view box from those points and packs the markup into a base64 data
 * URI. Footprint coordinates count 1,000,000 units per millimetre and symbol coordinates 10,000,
 * so every helper takes that scale as perMm.
 */
using System.Globalization;
using System.Text;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Specification;

/// <summary>One drawing of a component: its key ("symbol" or "footprint"), title and SVG preview.</summary>
public sealed record SpecificationComponentDrawing(string Key, string Title, string SvgDataUri);

/// <summary>
/// Previews of one component's retained library symbol and footprint, drawn from their exact bytes
/// in millimetres: the footprint's pads with its silkscreen, fabrication and courtyard lines, and
/// the symbol's body and pins. The footprint is drawn with its origin marked, the datum positions
/// refer to.
/// </summary>
public sealed class SpecificationComponentArtwork : SpecificationViewForm
{
    private SpecificationComponentDrawing? _selected;

    private SpecificationComponentArtwork(IReadOnlyList<SpecificationComponentDrawing> drawings)
    {
        Drawings = drawings;
        // Read always passes two drawings, so the symbol starts selected; an empty list would
        // leave the selection null.
        _selected = drawings.FirstOrDefault();
    }

    public IReadOnlyList<SpecificationComponentDrawing> Drawings { get; }

    /// <summary>Only one of Drawings may be selected.</summary>
    public SpecificationComponentDrawing? SelectedDrawing
    {
        get => _selected;
        set
        {
            // Null clears the selection; any other value must be in Drawings, compared by record
            // equality, so an equal copy is accepted.
            if (value is not null && !Drawings.Contains(value)) throw new ArgumentException("Choose a drawing of this component.");
            Set(ref _selected, value);
        }
    }

    /// <summary>Draws the symbol and footprint a part definition retains in the snapshot.</summary>
    public static SpecificationComponentArtwork Read(SpecificationSnapshot snapshot, SpecificationPartDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(definition);
        var files = snapshot.ExportFiles();
        // The file must exist under its relative path and hash to the recorded content hash; the
        // decoder throws on invalid UTF-8 instead of substituting characters.
        string Text(TorlaVo.Core.Design.Artifacts.ArtifactRef artifact) =>
            files.TryGetValue(artifact.RelativePath, out var bytes) && TorlaVo.Core.Design.Artifacts.ArtifactHash.Compute(bytes) == artifact.ContentHash
                ? new UTF8Encoding(false, true).GetString(bytes)
                : throw new InvalidDataException("A retained library drawing is missing or altered.");
        // Only the library's first symbol is drawn.
        var symbol = KicadSymLibParser.Parse(Text(definition.SymbolArtifact)).Symbols.FirstOrDefault()
            ?? throw new InvalidDataException("The retained symbol library holds no symbol.");
        var footprint = KicadModParser.Parse(Text(definition.FootprintArtifact));
        return new([
            new("symbol", definition.Identity.Symbol, DrawSymbol(symbol)),
            new("footprint", definition.Identity.Footprint, DrawFootprint(footprint))
        ]);
    }

    private static string DrawFootprint(Footprint footprint)
    {
        var body = new StringBuilder();
        // Seeding the extent with the origin keeps the origin cross inside the view box even when
        // every shape lies away from it.
        var points = new List<Vector2L> { Vector2L.Zero };
        foreach (var shape in footprint.Graphics.OfType<Shape>())
        {
            var color = shape.Layer switch
            {
                LayerId.FSilkS or LayerId.BSilkS => "#E9E3CD",
                LayerId.FFab or LayerId.BFab => "#A8BDCD",
                LayerId.FCrtYd or LayerId.BCrtYd => "#D0A040",
                _ => null
            };
            // Graphics on layers other than silkscreen, fabrication and courtyard are left out.
            if (color is null) continue;
            var (path, extent) = ShapePath(shape.ShapeType, shape.AbsoluteStart, shape.AbsoluteMid, shape.AbsoluteEnd, shape.AbsoluteCenter, shape.AbsolutePolyPoints, 1_000_000d);
            points.AddRange(extent);
            body.Append($"<path d=\"{path}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"0.1\"/>");
        }
        foreach (var pad in footprint.Pads)
        {
            // Each pad appears as the axis-aligned box of its effective geometry on its padstack's
            // first copper layer, so a round or rotated pad shows as its bounding rectangle.
            var box = EffectiveGeometryService.GetEffectivePadBoundingBox(pad, footprint, pad.Padstack.Layers.FirstOrDefault(layer => layer.IsCopperLayer()));
            points.Add(box.Position);
            points.Add(new Vector2L(box.Right, box.Bottom));
            body.Append($"<rect x=\"{Mm(box.Left, 1_000_000d)}\" y=\"{Mm(box.Top, 1_000_000d)}\" width=\"{Mm(box.Width, 1_000_000d)}\" height=\"{Mm(box.Height, 1_000_000d)}\" fill=\"#D99853\"/>");
            body.Append($"<text x=\"{Mm(box.Center.X, 1_000_000d)}\" y=\"{Mm(box.Center.Y, 1_000_000d)}\" font-size=\"0.6\" text-anchor=\"middle\" dominant-baseline=\"middle\" fill=\"#1B2733\">{Escape(pad.Number)}</text>");
        }
        // A red cross 1 mm wide marks the footprint origin.
        body.Append("<path d=\"M -0.5 0 L 0.5 0 M 0 -0.5 L 0 0.5\" stroke=\"#FF5555\" stroke-width=\"0.08\"/>");
        return Svg(points, 1_000_000d, body.ToString());
    }

    private static string DrawSymbol(LibSymbol symbol)
    {
        var body = new StringBuilder();
        var points = new List<Vector2L> { Vector2L.Zero };
        // Symbol coordinates point up; the drawing flips them into the SVG's downward axis.
        static Vector2L Flip(Vector2L point) => new(point.X, -point.Y);
        // Only units numbered 0 or 1 with body style 0 or 1 are drawn; other units and styles are
        // skipped.
        foreach (var unit in symbol.SubSymbols.Where(unit => unit.Unit is 0 or 1 && unit.BodyStyle is 0 or 1))
        {
            foreach (var graphic in unit.Graphics)
            {
                var type = graphic.ShapeType switch
                {
                    SchShapeType.Rectangle => ShapeType.Rectangle,
                    SchShapeType.Circle => ShapeType.Circle,
                    SchShapeType.Arc => ShapeType.Arc,
                    SchShapeType.Bezier => ShapeType.Bezier,
                    _ => ShapeType.Polygon
                };
                // A circle stores a centre and radius, so a point one radius along X is built for
                // ShapePath to measure; centre (0,0) with radius 25,400 gives end (25,400, 0), a
                // 2.54 mm radius.
                var end = graphic.ShapeType == SchShapeType.Circle ? graphic.Center + new Vector2L(graphic.Radius, 0) : graphic.End;
                // Symbol polylines are left open, unlike footprint polygons, which ShapePath
                // closes by default.
                var (path, extent) = ShapePath(type, Flip(graphic.Start), Flip(graphic.Center), Flip(end), Flip(graphic.Center),
                    [.. graphic.Points.Select(Flip)], 10_000d, closed: false);
                points.AddRange(extent);
                body.Append($"<path d=\"{path}\" fill=\"none\" stroke=\"#8FB3D9\" stroke-width=\"0.15\"/>");
            }
            foreach (var pin in unit.Pins.Where(pin => !pin.IsHidden))
            {
                var start = Flip(pin.Position);
                // The tip is the pin length along X turned by the pin's orientation; a pin at
                // (0,0) with length 25,400 and orientation 0 ends 2.54 mm to the right.
                var tip = Flip(pin.Position + Vector2L.Rotate(new Vector2L(pin.Length, 0), pin.Orientation));
                points.Add(start);
                points.Add(tip);
                body.Append($"<path d=\"M {Mm(start.X, 10_000d)} {Mm(start.Y, 10_000d)} L {Mm(tip.X, 10_000d)} {Mm(tip.Y, 10_000d)}\" stroke=\"#D99853\" stroke-width=\"0.15\"/>");
                // The label sits at the pin's start point, number first, then name.
                body.Append($"<text x=\"{Mm(start.X, 10_000d)}\" y=\"{Mm(start.Y, 10_000d)}\" font-size=\"1\" fill=\"#E9E3CD\">{Escape(pin.Number)} {Escape(pin.Name)}</text>");
            }
        }
        return Svg(points, 10_000d, body.ToString());
    }

    /// <summary>SVG path data of one shape in millimetres and the points that bound it.</summary>
    private static (string Path, IReadOnlyList<Vector2L> Extent) ShapePath(ShapeType type, Vector2L start, Vector2L mid, Vector2L end,
        Vector2L center, IReadOnlyList<Vector2L> polygon, double perMm, bool closed = true)
    {
        string P(Vector2L point) => Mm(point.X, perMm) + " " + Mm(point.Y, perMm);
        switch (type)
        {
            case ShapeType.Rectangle:
                // The rectangle's other two corners combine one coordinate from each of the given
                // corners.
                Vector2L corner1 = new(end.X, start.Y), corner2 = new(start.X, end.Y);
                return ($"M {P(start)} L {P(corner1)} L {P(end)} L {P(corner2)} Z", [start, end]);
            case ShapeType.Circle:
                // An SVG arc whose start equals its end draws nothing, so the circle is two half
                // arcs between its leftmost and rightmost points; the radius becomes millimetres
                // here and reach converts it back to whole units.
                var radius = Math.Sqrt(Math.Pow(end.X - center.X, 2) + Math.Pow(end.Y - center.Y, 2)) / perMm;
                var r = radius.ToString("0.####", CultureInfo.InvariantCulture);
                var reach = (long)(radius * perMm);
                return ($"M {Mm(center.X - reach, perMm)} {Mm(center.Y, perMm)} A {r} {r} 0 1 0 {Mm(center.X + reach, perMm)} {Mm(center.Y, perMm)} A {r} {r} 0 1 0 {Mm(center.X - reach, perMm)} {Mm(center.Y, perMm)}",
                    [center - new Vector2L(reach, reach), center + new Vector2L(reach, reach)]);
            case ShapeType.Arc:
                // The arc becomes a quadratic curve with mid as its control point, and its extent
                // covers all three points.
                return ($"M {P(start)} Q {P(mid)} {P(end)}", [start, mid, end]);
            case ShapeType.Bezier:
                // With exactly four polygon points the inner two are the cubic control points;
                // otherwise mid serves as both.
                return ($"M {P(start)} C {P(polygon.Count == 4 ? polygon[1] : mid)} {P(polygon.Count == 4 ? polygon[2] : mid)} {P(end)}", [start, mid, end]);
            case ShapeType.Polygon:
                // An empty polygon yields an empty path and adds nothing to the extent.
                return polygon.Count == 0 ? ("", []) : ("M " + string.Join(" L ", polygon.Select(P)) + (closed ? " Z" : ""), polygon);
            default:
                // Any other shape type is drawn as a straight segment.
                return ($"M {P(start)} L {P(end)}", [start, end]);
        }
    }

    private static string Svg(IReadOnlyList<Vector2L> points, double perMm, string body)
    {
        // One millimetre of margin surrounds the extent: points spanning 0 to 2 mm on X at the
        // footprint scale give left -1,000,000 and width 4,000,000, so the view box runs from -1
        // mm across 4 mm.
        var margin = (long)perMm;
        long left = points.Min(point => point.X) - margin, top = points.Min(point => point.Y) - margin;
        long width = points.Max(point => point.X) + margin - left, height = points.Max(point => point.Y) + margin - top;
        // The view box and the width and height attributes share millimetres, so one user unit
        // draws one millimetre; the first rect fills the background.
        var svg = $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{Mm(left, perMm)} {Mm(top, perMm)} {Mm(width, perMm)} {Mm(height, perMm)}\" width=\"{Mm(width, perMm)}mm\" height=\"{Mm(height, perMm)}mm\">" +
            $"<rect x=\"{Mm(left, perMm)}\" y=\"{Mm(top, perMm)}\" width=\"{Mm(width, perMm)}\" height=\"{Mm(height, perMm)}\" fill=\"#1B2733\"/>{body}</svg>";
        return "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a period in every locale; 1,234,567 units at
    /// 1,000,000 per mm gives "1.2346".
    /// </summary>
    private static string Mm(long value, double perMm) => (value / perMm).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Pad numbers and pin names are escaped for XML; a null result becomes an empty string.
    /// </summary>
    private static string Escape(string text) => System.Security.SecurityElement.Escape(text) ?? "";
}
