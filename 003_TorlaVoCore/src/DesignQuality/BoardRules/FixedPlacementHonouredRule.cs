using System.Globalization;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layout;

namespace TorlaVo.Core.DesignQuality.BoardRules;

/// <summary>
/// Checks a board against its exact (declared) placements: each declared reference must name
/// exactly one footprint, at the declared origin to the nanometre, turned by the declared angle
/// (compared normalized, to a millionth of a degree), on the declared side, and locked.
/// </summary>
public static class FixedPlacementHonouredRule
{
    public const string Id = "fixed_placement_honoured";
    private const double PenaltyValue = 5.0;
    private const double AngleToleranceDegrees = 1e-6;

    public static IReadOnlyList<BoardQualityViolation> Check(Board board, IReadOnlyList<FixedPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(placements);
        var violations = new List<BoardQualityViolation>();
        void Add(FixedPlacement placement, string message, IReadOnlyList<BoardItem> items)
            => violations.Add(new BoardQualityViolation($"{Id}:{placement.RefDes}:{violations.Count}", Id, message,
                DrcSeverity.Error, QualityCategory.Placement, placement.Position, items, PenaltyValue));
        foreach (var placement in placements)
        {
            var matches = board.Footprints.Where(footprint => string.Equals(footprint.Reference, placement.RefDes, StringComparison.Ordinal)).ToList();
            if (matches.Count != 1)
            {
                Add(placement, matches.Count == 0
                    ? $"{placement.RefDes} is declared at a fixed placement but is not on the board."
                    : $"{placement.RefDes} occurs {matches.Count} times; a fixed placement names one footprint.", [.. matches]);
                continue;
            }
            var footprint = matches[0];
            if (footprint.Position != placement.Position)
                Add(placement, $"{placement.RefDes} is at {Mm(footprint.Position)}, declared at {Mm(placement.Position)}.", [footprint]);
            double turn = Math.Abs(footprint.Orientation.Normalize().Degrees - new Angle(placement.RotationDegrees).Normalize().Degrees);
            if (Math.Min(turn, 360 - turn) > AngleToleranceDegrees)
                Add(placement, string.Create(CultureInfo.InvariantCulture,
                    $"{placement.RefDes} is turned {footprint.Orientation.Normalize().Degrees:0.###}°, declared {new Angle(placement.RotationDegrees).Normalize().Degrees:0.###}°."), [footprint]);
            if (footprint.Side != placement.Side)
                Add(placement, $"{placement.RefDes} is on the {footprint.Side} side, declared {placement.Side}.", [footprint]);
            if (!footprint.IsLocked)
                Add(placement, $"{placement.RefDes} is not locked at its fixed placement.", [footprint]);
        }
        return violations;
    }

    private static string Mm(Vector2L point)
        => string.Create(CultureInfo.InvariantCulture, $"({point.X / 1e6:0.######}, {point.Y / 1e6:0.######}) mm");
}
