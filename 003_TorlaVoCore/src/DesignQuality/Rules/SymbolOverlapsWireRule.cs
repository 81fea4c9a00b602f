using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Rules;

/// <summary>
/// Flags a wire that runs through the inside of a symbol's body drawing. Wires that end on the
/// body's edge, as at a pin, or run along it do not count; power symbols are left out.
/// </summary>
public sealed class SymbolOverlapsWireRule : ISchematicQualityRule
{
    private const double PenaltyValue = 2.0;

    public string Id => "symbol_overlaps_wire";
    public string Name => "Wire Does Not Cross a Symbol";
    public QualityCategory Category => QualityCategory.WireQuality;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;

    public IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);
        var violations = new List<QualityViolation>();
        foreach (var symbol in schematic.Symbols.Where(symbol => !context.Geometry.IsPowerSymbol(symbol)))
        {
            var body = context.Geometry.SymbolBodyBox(symbol);
            if (body.Width <= 0 || body.Height <= 0) continue;
            foreach (var wire in schematic.Wires)
            {
                if (InsidePoint(wire.Start, wire.End, body) is not { } inside) continue;
                violations.Add(new QualityViolation(
                    $"{Id}:{symbol.Id}:{wire.Id}", Id,
                    $"A wire runs through the body of '{symbol.Reference}'; route it around the symbol.",
                    DefaultSeverity, Category, inside, [symbol, wire], PenaltyValue, body));
            }
        }
        return violations;
    }

    /// <summary>
    /// Clips the segment to the box (Liang–Barsky) and returns the midpoint of the clipped part
    /// when that midpoint lies strictly inside the box, else null.
    /// </summary>
    internal static Vector2L? InsidePoint(Vector2L start, Vector2L end, Box2L box)
    {
        double t0 = 0, t1 = 1;
        double dx = end.X - start.X, dy = end.Y - start.Y;
        bool Clip(double p, double q)
        {
            if (p == 0) return q >= 0;
            var r = q / p;
            if (p < 0) { if (r > t1) return false; t0 = Math.Max(t0, r); }
            else { if (r < t0) return false; t1 = Math.Min(t1, r); }
            return true;
        }
        if (!Clip(-dx, start.X - box.Left) || !Clip(dx, box.Right - start.X) ||
            !Clip(-dy, start.Y - box.Top) || !Clip(dy, box.Bottom - start.Y) || t1 <= t0)
            return null;
        var t = (t0 + t1) / 2;
        var mid = new Vector2L(start.X + (long)Math.Round(dx * t), start.Y + (long)Math.Round(dy * t));
        return mid.X > box.Left && mid.X < box.Right && mid.Y > box.Top && mid.Y < box.Bottom ? mid : null;
    }
}
