using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.DesignQuality.BoardRules;

/// <summary>
/// Flags a ground net whose copper pour on one layer is filled as more than one piece: return
/// currents then detour around the gaps between the pieces. Each net and layer is one finding,
/// whose ID ("rule:net:layer") stays the same between two versions of a board. Rule areas and
/// teardrops are not pours; boards that were never filled have no pieces and pass.
/// </summary>
public sealed class GroundPlaneNotFracturedRule : IBoardQualityRule
{
    private const double PenaltyValue = 2.0;

    public string Id => "ground_plane_not_fractured";
    public string Name => "Ground Plane Is Not Fractured";
    public QualityCategory Category => QualityCategory.PowerIntegrity;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;

    public IReadOnlyList<BoardQualityViolation> Check(Board board, BoardQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(context);
        var pours = board.Zones
            .Where(zone => !zone.IsRuleArea && !zone.IsTeardrop && zone.NetCode > 0)
            .Select(zone => (Zone: zone, Net: board.Nets.GetByCode(zone.NetCode)?.Name))
            .Where(pour => PowerNetClassifier.IsGround(pour.Net))
            .SelectMany(pour => pour.Zone.FilledPolygons
                .Where(fill => fill.Value.Count > 0)
                .Select(fill => (pour.Zone, Net: pour.Net!, Layer: fill.Key, Pieces: fill.Value)));
        var violations = new List<BoardQualityViolation>();
        // Several zones of one net on one layer are one plane: their pieces are counted together.
        foreach (var plane in pours.GroupBy(pour => (pour.Net, pour.Layer)).OrderBy(g => g.Key.Net, StringComparer.Ordinal).ThenBy(g => g.Key.Layer))
        {
            var pieces = plane.SelectMany(pour => pour.Pieces).Where(piece => piece.Count > 0).ToList();
            if (pieces.Count <= 1) continue;
            var points = pieces.SelectMany(piece => piece).ToList();
            var region = Box2L.FromCorners(
                new Vector2L(points.Min(p => p.X), points.Min(p => p.Y)),
                new Vector2L(points.Max(p => p.X), points.Max(p => p.Y)));
            var layer = LayerNameMap.GetLayerName(plane.Key.Layer);
            violations.Add(new BoardQualityViolation(
                $"{Id}:{plane.Key.Net}:{layer}", Id,
                $"Ground plane '{plane.Key.Net}' on {layer} is filled as {pieces.Count} separate pieces; join them so return currents need not detour.",
                DefaultSeverity, Category, region.Center, plane.Select(pour => (BoardItem)pour.Zone).Distinct().ToList(),
                PenaltyValue, region, Occurrences: pieces.Count - 1));
        }

        return violations;
    }
}
