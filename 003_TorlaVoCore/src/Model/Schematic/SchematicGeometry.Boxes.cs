using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// Sheet and symbol boxes: the paper, a symbol's body drawing, and its body with its pins.
/// </summary>
public sealed partial class SchematicGeometry
{
    /// <summary>The paper of the sheet, from (0, 0), in schematic units.</summary>
    public Box2L SheetFrame
    {
        get
        {
            var (width, height) = PaperSizeMm(_sheet.Paper, _sheet.IsPortraitPaper);
            return new Box2L(Vector2L.Zero, new Vector2L(width * IuPerMm, height * IuPerMm));
        }
    }

    /// <summary>The placed box of the symbol's body drawing (no pins, no texts); empty at its position when it has none.</summary>
    public Box2L SymbolBodyBox(SchSymbol symbol) => SymbolBox(symbol, withPins: false);

    /// <summary>The placed box of the symbol's body drawing and pin lines.</summary>
    public Box2L SymbolGraphicalBodyBox(SchSymbol symbol) => SymbolBox(symbol, withPins: true);

    Box2L SymbolBox(SchSymbol symbol, bool withPins)
    {
        var def = ResolveLibSymbol(_sheet, symbol);
        if (def is null) return new Box2L(symbol.Position, Vector2L.Zero);
        if (def.Extends is { } parent && _sheet.LibSymbols.Values.FirstOrDefault(d => d.Name == parent || d.Name.EndsWith(":" + parent)) is { } parentDef)
            def = parentDef;
        var points = new List<Vector2L>();
        foreach (var sub in def.SubSymbols)
        {
            if (sub.Unit != 0 && sub.Unit != symbol.Unit) continue;
            if (sub.BodyStyle != 0 && sub.BodyStyle != symbol.BodyStyle) continue;
            foreach (var g in sub.Graphics) points.AddRange(GraphicPoints(g));
            if (!withPins) continue;
            foreach (var pin in sub.Pins)
            {
                points.Add(pin.Position);
                points.Add(pin.Position + Vector2L.Rotate(new Vector2L(pin.Length, 0), -pin.Orientation));
            }
        }
        if (points.Count == 0) return new Box2L(symbol.Position, Vector2L.Zero);
        var placed = points.Select(p => ToWorld(p, symbol.Position, symbol.Orientation, symbol.Mirror)).ToList();
        return Box2L.FromCorners(
            new Vector2L(placed.Min(p => p.X), placed.Min(p => p.Y)),
            new Vector2L(placed.Max(p => p.X), placed.Max(p => p.Y)));
    }

    static IEnumerable<Vector2L> GraphicPoints(LibSymbolGraphic g) => g.ShapeType switch
    {
        SchShapeType.Rectangle => [g.Start, g.End],
        SchShapeType.Circle => [g.Center - new Vector2L(g.Radius, g.Radius), g.Center + new Vector2L(g.Radius, g.Radius)],
        SchShapeType.Arc => [g.Start, g.Center, g.End],
        _ => g.Points,
    };
}
