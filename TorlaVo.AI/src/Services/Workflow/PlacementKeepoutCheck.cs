using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>One rule area a placed footprint breaks, and the sentence that says how.</summary>
internal sealed record PlacementKeepoutFinding(string ZoneName, string Description);

/// <summary>
/// Finds the rule areas on a footprint's side that forbid footprints or pads while the footprint
/// sits in them: a footprints keepout is broken when the footprint's origin or any pad centre lies
/// inside the area, a pads keepout when any pad centre does. The footprint's own keepouts are not
/// held against it.
/// </summary>
internal static class PlacementKeepoutCheck
{
    public static IReadOnlyList<PlacementKeepoutFinding> Find(Board board, Footprint footprint)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(footprint);
        var side = footprint.Side == BoardSide.Back ? BoardGenerator.BackPlacementLayers : BoardGenerator.FrontPlacementLayers;
        var pads = footprint.Pads.Select(pad => pad.AbsolutePosition).ToList();
        var findings = new List<PlacementKeepoutFinding>();
        var zones = board.Zones.Concat(board.Footprints.Where(other => !ReferenceEquals(other, footprint)).SelectMany(other => other.Zones));
        foreach (var zone in zones)
        {
            if (!zone.IsRuleArea || !(zone.KeepoutNoFootprints || zone.KeepoutNoPads) || zone.Layers.Intersection(side).IsEmpty) continue;
            string name = zone.Name.Length > 0 ? zone.Name : "unnamed rule area";
            foreach (var outline in zone.Outlines.Where(outline => outline.Count >= 3))
            {
                if (zone.KeepoutNoFootprints && (Inside(outline, footprint.Position) || pads.Exists(pad => Inside(outline, pad))))
                {
                    findings.Add(new(name, $"footprint lies inside keepout '{name}', which forbids footprints; move it out of the area."));
                    break;
                }
                if (zone.KeepoutNoPads && pads.Exists(pad => Inside(outline, pad)))
                {
                    findings.Add(new(name, $"pads lie inside keepout '{name}', which forbids pads; move the footprint out of the area."));
                    break;
                }
            }
        }
        return findings;
    }

    /// <summary>Even-odd ray cast: true when the point lies inside the closed polygon.</summary>
    private static bool Inside(List<Vector2L> polygon, Vector2L point)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            if ((polygon[i].Y > point.Y) != (polygon[j].Y > point.Y)
                && point.X < (double)(polygon[j].X - polygon[i].X) * (point.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) + polygon[i].X)
                inside = !inside;
        }
        return inside;
    }
}
