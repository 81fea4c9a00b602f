using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Rules;

/// <summary>
/// Flags a two-pin net whose wiring bends more than two corners beyond the fewest a rectilinear
/// route between its pins needs (<see cref="MinCorners"/>).
/// </summary>
public sealed class NetCornerBudgetRule : ISchematicQualityRule
{
    private const int Allowance = 2;
    private const double PenaltyPerCorner = 0.5;

    public string Id => "net_corner_budget";
    public string Name => "Net Corner Budget";
    public QualityCategory Category => QualityCategory.WireQuality;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;

    /// <summary>
    /// The fewest right-angle bends of a rectilinear route that leaves the first pin along its
    /// outward direction and enters the second pin against its outward direction: 0 for a straight
    /// facing pair, 1 for an L, 2 for a Z or U, 3 or 4 when the route must double back.
    /// </summary>
    public static int MinCorners(Vector2L from, Vector2L fromOutward, Vector2L to, Vector2L toOutward)
    {
        var start = Axis(fromOutward);
        var arrive = -Axis(toOutward);
        var delta = to - from;
        long Along(Vector2L v, Vector2L axis) => v.X * axis.X + v.Y * axis.Y;
        long Across(Vector2L v, Vector2L axis) => v.X * axis.Y - v.Y * axis.X;
        if (start == arrive)
        {
            if (Along(delta, start) <= 0) return 4;
            return Across(delta, start) == 0 ? 0 : 2;
        }
        if (start == -arrive)
            return Across(delta, start) == 0 ? 4 : 2;
        // Perpendicular: one corner where the outward line of the first pin meets the entry line
        // of the second, when that corner lies ahead of both.
        var corner = from + start * Along(delta, start);
        return Along(delta, start) > 0 && Along(to - corner, arrive) > 0 ? 1 : 3;
    }

    public IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);
        var violations = new List<QualityViolation>();
        foreach (var net in context.NetGraph.Nets.Values.Where(net => net.Pins.Count == 2))
        {
            var (a, b) = (net.Pins[0], net.Pins[1]);
            if (PinOf(context, a) is not { } pinA || PinOf(context, b) is not { } pinB) continue;
            var fragment = context.NetGraph.FragmentAt(a.SheetIndex, a.WorldPosition);
            if (fragment is null || fragment.Wires.Count == 0) continue;
            var corners = Corners(fragment.Wires);
            var budget = MinCorners(pinA.World, pinA.OutwardDir, pinB.World, pinB.OutwardDir) + Allowance;
            if (corners.Count <= budget) continue;
            violations.Add(new QualityViolation(
                $"{Id}:{net.Name}", Id,
                $"Net '{net.Name}' bends {corners.Count} times where {budget} would do; straighten its wiring.",
                DefaultSeverity, Category, corners[0], [.. fragment.Wires], PenaltyPerCorner * (corners.Count - budget)));
        }
        return violations;
    }

    private static QualityPin? PinOf(SchematicQualityContext context, SchNetPin pin) =>
        context.Geometry.Pins(pin.Symbol).Cast<QualityPin?>().FirstOrDefault(value => value!.Value.PinNumber == pin.PinNumber);

    /// <summary>Points where exactly two wires meet at an angle, in wire order.</summary>
    private static List<Vector2L> Corners(IReadOnlyList<SchWire> wires)
    {
        var corners = new List<Vector2L>();
        var ends = wires.SelectMany(wire => new[] { (Point: wire.Start, Wire: wire), (Point: wire.End, Wire: wire) })
            .GroupBy(end => end.Point);
        foreach (var group in ends)
        {
            var meeting = group.Select(end => end.Wire).Distinct().ToArray();
            if (meeting.Length != 2) continue;
            if (Axis(meeting[0].End - meeting[0].Start) is var first && Axis(meeting[1].End - meeting[1].Start) is var second &&
                first != second && first != -second)
                corners.Add(group.Key);
        }
        return corners;
    }

    /// <summary>The unit axis nearest to the vector (the larger component wins; ties go to X).</summary>
    private static Vector2L Axis(Vector2L v) =>
        Math.Abs(v.X) >= Math.Abs(v.Y) ? new Vector2L(Math.Sign(v.X), 0) : new Vector2L(0, Math.Sign(v.Y));
}
