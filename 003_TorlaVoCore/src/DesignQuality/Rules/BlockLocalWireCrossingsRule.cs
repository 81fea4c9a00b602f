using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Rules;

/// <summary>
/// Flags a functional region whose wires cross each other more often than its budget allows.
/// Wires that meet at a junction are connected, not crossing.
/// </summary>
public sealed class BlockLocalWireCrossingsRule : ISchematicQualityRule
{
    private const int PinsPerExtraCrossing = 10;
    private const double PenaltyPerCrossing = 1.0;

    public string Id => "block_local_wire_crossings";
    public string Name => "Block-Local Wire Crossings";
    public QualityCategory Category => QualityCategory.Readability;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;

    /// <summary>The region's declared allowance plus one crossing for every ten member pins.</summary>
    public static int Budget(int memberPinCount, int allowedCrossings) =>
        Math.Max(0, allowedCrossings) + Math.Max(0, memberPinCount) / PinsPerExtraCrossing;

    /// <summary>
    /// Points inside the bounds where two wires cross: each pair once, at a point that is not an
    /// end of either wire and not a junction.
    /// </summary>
    public static (int Crossings, IReadOnlyList<Vector2L> Points) CountCrossings(
        IReadOnlyList<SchWire> wires, IReadOnlySet<Vector2L> junctions, Box2L bounds)
    {
        ArgumentNullException.ThrowIfNull(wires);
        ArgumentNullException.ThrowIfNull(junctions);
        var points = new List<Vector2L>();
        for (var i = 0; i < wires.Count; i++)
        {
            for (var j = i + 1; j < wires.Count; j++)
            {
                if (Intersection(wires[i], wires[j]) is not { } point) continue;
                if (junctions.Contains(point) || !bounds.Contains(point)) continue;
                if (point == wires[i].Start || point == wires[i].End || point == wires[j].Start || point == wires[j].End) continue;
                points.Add(point);
            }
        }
        return (points.Count, points);
    }

    public IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);
        var junctions = schematic.Junctions.Select(junction => junction.Position).ToHashSet();
        var violations = new List<QualityViolation>();
        foreach (var region in context.Annotations.Regions)
        {
            var members = region.Members.ToHashSet(StringComparer.Ordinal);
            var pins = schematic.Symbols.Where(symbol => members.Contains(symbol.Reference)).Sum(symbol => context.Geometry.Pins(symbol).Count);
            var (crossings, points) = CountCrossings(schematic.Wires, junctions, region.Bounds);
            var budget = Budget(pins, region.AllowedCrossings);
            if (crossings <= budget) continue;
            violations.Add(new QualityViolation(
                $"{Id}:{region.Id}", Id,
                $"Region '{region.Id}' has {crossings} wire crossings where {budget} are allowed.",
                DefaultSeverity, Category, points[0], [], PenaltyPerCrossing * (crossings - budget), region.Bounds));
        }
        return violations;
    }

    /// <summary>The single point where two segments meet, or null when they miss or run along each other.</summary>
    private static Vector2L? Intersection(SchWire a, SchWire b)
    {
        double x1 = a.Start.X, y1 = a.Start.Y, x2 = a.End.X, y2 = a.End.Y;
        double x3 = b.Start.X, y3 = b.Start.Y, x4 = b.End.X, y4 = b.End.Y;
        var denominator = (x1 - x2) * (y3 - y4) - (y1 - y2) * (x3 - x4);
        if (denominator == 0) return null;
        var t = ((x1 - x3) * (y3 - y4) - (y1 - y3) * (x3 - x4)) / denominator;
        var u = -((x1 - x2) * (y1 - y3) - (y1 - y2) * (x1 - x3)) / denominator;
        if (t < 0 || t > 1 || u < 0 || u > 1) return null;
        return new Vector2L((long)Math.Round(x1 + t * (x2 - x1)), (long)Math.Round(y1 + t * (y2 - y1)));
    }
}
