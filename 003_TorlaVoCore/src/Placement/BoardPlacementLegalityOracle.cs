using Clipper2Lib;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Placement;

/// <summary>One reason a placement is illegal.</summary>
public sealed record BoardPlacementLegalityFinding(BoardPlacementLegalityCode Code, string Message);

/// <summary>The findings of one placement check; legal when there are none.</summary>
public sealed record BoardPlacementLegalityResult(IReadOnlyList<BoardPlacementLegalityFinding> Findings)
{
    public bool IsLegal => Findings.Count == 0;
}

/// <summary>
/// Judges one footprint at one pose on a board: the footprint must stand at the pose (side and a
/// right-angle orientation), the board outline must be closed, its courtyard on that side must
/// exist, lie on board material (overhang only inside an authorized allowance), its pads must lie
/// on board material, and its courtyard may overlap neither another footprint's courtyard on the
/// same side nor a rule area that keeps footprints out.
/// </summary>
public static class BoardPlacementLegalityOracle
{
    /// <summary>Overlap areas up to this many square nanometres count as touching, not overlapping.</summary>
    const double AreaTolerance = 1;

    public static BoardPlacementLegalityResult Evaluate(
        Board board, Footprint footprint, BoardPlacementPose pose, Paths64? authorizedOverhang = null)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(footprint);
        var findings = new List<BoardPlacementLegalityFinding>();
        void Add(BoardPlacementLegalityCode code, string message) => findings.Add(new(code, message));

        if (pose.Side is not (BoardSide.Front or BoardSide.Back) || footprint.Side != pose.Side)
            Add(BoardPlacementLegalityCode.InvalidSide, $"{footprint.Reference} is not on the pose's side.");
        var degrees = pose.Orientation.Normalize().Degrees;
        if (!double.IsFinite(degrees) || degrees % 90 != 0
            || footprint.Orientation.Normalize().Degrees != degrees || footprint.Position != pose.Position)
            Add(BoardPlacementLegalityCode.InvalidOrientation, $"{footprint.Reference} is not at a right-angle pose.");

        var outline = BoardOutlineService.AnalyzeBoardOutline(board);
        if (!outline.IsValid)
        {
            Add(BoardPlacementLegalityCode.InvalidOutline, "The board outline is not closed.");
            return new BoardPlacementLegalityResult(findings);
        }
        // Outer edges and cutouts alternate, so even-odd filling leaves the board material.
        var material = Clipper.Union(outline.ValidatedContours, FillRule.EvenOdd);

        if (authorizedOverhang is not null
            && (authorizedOverhang.Count == 0 || authorizedOverhang.Any(path => Math.Abs(Clipper.Area(path)) <= AreaTolerance)))
            Add(BoardPlacementLegalityCode.InvalidOverhangAllowance, "The overhang allowance encloses no area.");

        var courtyardLayer = pose.Side == BoardSide.Back ? LayerId.BCrtYd : LayerId.FCrtYd;
        var courtyard = Clipper.Union(CourtyardPolygonBuilder.Build(footprint, courtyardLayer), FillRule.NonZero);
        if (courtyard.Count == 0)
        {
            Add(BoardPlacementLegalityCode.MissingEnvelope, $"{footprint.Reference} has no courtyard on {courtyardLayer}.");
        }
        else
        {
            if (Area(Clipper.Intersect(courtyard, material, FillRule.NonZero)) <= AreaTolerance)
                Add(BoardPlacementLegalityCode.OutsideBoardMaterial, $"{footprint.Reference} lies off the board.");
            else
            {
                var overhang = Clipper.Difference(courtyard, material, FillRule.NonZero);
                if (authorizedOverhang is not null)
                    overhang = Clipper.Difference(overhang, authorizedOverhang, FillRule.NonZero);
                if (Area(overhang) > AreaTolerance)
                    Add(BoardPlacementLegalityCode.UnauthorizedOverhang, $"{footprint.Reference} overhangs the board edge.");
            }

            foreach (var other in board.Footprints)
            {
                if (ReferenceEquals(other, footprint) || other.Side != pose.Side) continue;
                var otherCourtyard = CourtyardPolygonBuilder.Build(other, courtyardLayer);
                if (otherCourtyard.Count == 0) continue;
                if (Area(Clipper.Intersect(courtyard, otherCourtyard, FillRule.NonZero)) > AreaTolerance)
                    Add(BoardPlacementLegalityCode.OccupiedEnvelope, $"{footprint.Reference} overlaps {other.Reference}.");
            }

            var copper = pose.Side == BoardSide.Back ? LayerId.BCu : LayerId.FCu;
            foreach (var zone in board.Zones.Where(zone => zone.IsRuleArea && zone.KeepoutNoFootprints && zone.Layers.Contains(copper)))
            {
                var area = new Paths64(zone.Outlines.Select(points => new Path64(points.Select(point => new Point64(point.X, point.Y)))));
                if (Area(Clipper.Intersect(courtyard, area, FillRule.EvenOdd)) > AreaTolerance)
                    Add(BoardPlacementLegalityCode.Keepout, $"{footprint.Reference} lies in a keepout area.");
            }
        }

        foreach (var pad in footprint.Pads)
        {
            if (!InsideAny(pad.AbsolutePosition, material))
            {
                Add(BoardPlacementLegalityCode.PadOutsideBoardMaterial, $"Pad {pad.Number} of {footprint.Reference} lies off the board.");
                break;
            }
        }

        return new BoardPlacementLegalityResult(findings
            .GroupBy(finding => finding.Code).Select(group => group.First())
            .OrderBy(finding => finding.Code).ToArray());
    }

    static double Area(Paths64 paths) => Math.Abs(Clipper.Area(paths));

    /// <summary>Whether a point lies inside the material, counting cutouts (even-odd over all paths).</summary>
    static bool InsideAny(Vector2L point, Paths64 material)
    {
        var inside = false;
        foreach (var path in material)
            if (Clipper.PointInPolygon(new Point64(point.X, point.Y), path) != PointInPolygonResult.IsOutside)
                inside = !inside;
        return inside;
    }
}
