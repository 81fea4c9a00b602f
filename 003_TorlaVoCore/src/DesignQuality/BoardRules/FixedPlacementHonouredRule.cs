/*
 * Compares each required fixed placement with the board's footprints and reports an error for any
 * reference whose footprint is missing, duplicated, moved, turned or on the wrong side. Check
 * walks the placements in order and matches footprints by exact, case-sensitive reference. For a
 * single match it gathers every mismatch into one message, and Violation builds each finding with
 * the same ID scheme, severity, category and penalty.
 */
using System.Globalization;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layout;

namespace TorlaVo.Core.DesignQuality.BoardRules;

/// <summary>
/// Checks that a board keeps every fixed placement the specification demands: the footprint of
/// each fixed reference is present once, at the fixed position (within <see cref="PositionToleranceNm"/>),
/// rotation (within <see cref="RotationToleranceDegrees"/>, modulo 360) and side.
/// </summary>
public static class FixedPlacementHonouredRule
{
    public const string Id = "fixed_placement_honoured";

    /// <summary>One micrometre: the board file's coordinate resolution after a round trip.</summary>
    public const long PositionToleranceNm = 1_000;

    public const double RotationToleranceDegrees = 0.01;

    private const double PenaltyValue = 5.0;

    public static IReadOnlyList<BoardQualityViolation> Check(Board board, IReadOnlyList<FixedPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(placements);
        var violations = new List<BoardQualityViolation>();
        foreach (var fixedPlacement in placements)
        {
            var matches = board.Footprints
                .Where(fp => string.Equals(fp.Reference, fixedPlacement.RefDes, StringComparison.Ordinal))
                .ToList();
            // Zero or several matches give one finding at the fixed position with no items, since
            // no single footprint can be blamed; continue skips the geometry checks.
            if (matches.Count != 1)
            {
                violations.Add(Violation(fixedPlacement, fixedPlacement.Position, [],
                    matches.Count == 0
                        ? $"{fixedPlacement.RefDes} is fixed but not on the board"
                        : $"{fixedPlacement.RefDes} is fixed but the board holds {matches.Count} footprints of that reference"));
                continue;
            }

            var footprint = matches[0];
            var problems = new List<string>();
            // Each axis is tested on its own, not the straight-line distance: 800 nm off in both X
            // and Y passes, although the footprint is about 1131 nm away.
            var dx = Math.Abs(footprint.Position.X - fixedPlacement.Position.X);
            var dy = Math.Abs(footprint.Position.Y - fixedPlacement.Position.Y);
            if (dx > PositionToleranceNm || dy > PositionToleranceNm)
                problems.Add(string.Create(CultureInfo.InvariantCulture,
                    $"at ({footprint.Position.X / 1e6:0.###}, {footprint.Position.Y / 1e6:0.###}) mm, fixed at ({fixedPlacement.Position.X / 1e6:0.###}, {fixedPlacement.Position.Y / 1e6:0.###}) mm"));
            // Taking the shorter way round the circle lets angles either side of zero match:
            // 359.995° against 0° gives a turn of 359.995, and min(359.995, 0.005) = 0.005 passes.
            var turn = Math.Abs(footprint.Orientation.Normalize().Degrees - new Angle(fixedPlacement.RotationDegrees).Normalize().Degrees);
            if (Math.Min(turn, 360 - turn) > RotationToleranceDegrees)
                problems.Add(string.Create(CultureInfo.InvariantCulture,
                    $"rotated {footprint.Orientation.Normalize().Degrees:0.##}°, fixed at {new Angle(fixedPlacement.RotationDegrees).Normalize().Degrees:0.##}°"));
            if (footprint.Side != fixedPlacement.Side)
                problems.Add($"on the {footprint.Side} side, fixed on the {fixedPlacement.Side}");
            // All mismatches of one footprint are joined into a single finding, so a moved and
            // turned part still costs one penalty.
            if (problems.Count > 0)
                violations.Add(Violation(fixedPlacement, footprint.Position, [footprint],
                    $"{fixedPlacement.RefDes} is {string.Join(", ", problems)}"));
        }
        return violations;
    }

    /// <summary>
    /// The ID is the rule and the reference, so two placements naming the same reference produce
    /// findings with equal IDs.
    /// </summary>
    private static BoardQualityViolation Violation(FixedPlacement placement, Vector2L location, IReadOnlyList<BoardItem> items, string message) =>
        new($"{Id}:{placement.RefDes}", Id, message, DrcSeverity.Error, QualityCategory.Placement, location, items, PenaltyValue);
}
