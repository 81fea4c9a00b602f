using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.DesignQuality.BoardRules;

/// <summary>
/// Flags signal tracks that run across a gap in the power or ground pour of the nearest filled
/// plane layer above or below them: the return current under the track has to detour around the
/// gap. One finding per signal net, whose ID is "rule:net" and whose Occurrences counts the gaps
/// crossed. A track that leaves the plane and does not come back over it crosses no gap.
/// </summary>
public sealed class TraceCrossesPlaneSplitRule : IBoardQualityRule
{
    private const double PenaltyValue = 2.0;

    /// <summary>Spacing of the points tested along a track (0.1 mm).</summary>
    private const long SampleStepNm = 100_000;

    public string Id => "trace_crosses_plane_split";
    public string Name => "Trace Does Not Cross A Plane Split";
    public QualityCategory Category => QualityCategory.PowerIntegrity;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;
    public QualityConfidence Confidence => QualityConfidence.Heuristic;

    public IReadOnlyList<BoardQualityViolation> Check(Board board, BoardQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(context);
        // The fills of every power and ground pour, per copper layer.
        var planes = board.Zones
            .Where(zone => !zone.IsRuleArea && !zone.IsTeardrop && IsSupplyNet(board.Nets.GetByCode(zone.NetCode)?.Name))
            .SelectMany(zone => zone.FilledPolygons.Where(fill => fill.Key.IsCopperLayer()))
            .GroupBy(fill => fill.Key)
            .ToDictionary(g => g.Key, g => g.SelectMany(fill => fill.Value).Where(piece => piece.Count >= 3).ToList());
        var planeLayers = planes.Where(p => p.Value.Count > 0).Select(p => p.Key).OrderBy(StackRank).ToList();
        var violations = new List<BoardQualityViolation>();
        var signalTracks = board.Tracks
            .Where(track => track.NetCode > 0 && track.Start != track.End && track.Layer.IsCopperLayer())
            .Select(track => (Track: track, Net: board.Nets.GetByCode(track.NetCode)?.Name))
            .Where(item => !string.IsNullOrEmpty(item.Net) && !IsSupplyNet(item.Net));
        foreach (var net in signalTracks.GroupBy(item => item.Net!, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var crossing = new List<(Track Track, int Gaps)>();
            foreach (var (track, _) in net)
            {
                int gaps = ReferencePlanes(track.Layer, planeLayers).Sum(layer => GapsCrossed(track, planes[layer]));
                if (gaps > 0) crossing.Add((track, gaps));
            }

            if (crossing.Count == 0) continue;
            var first = crossing[0].Track;
            violations.Add(new BoardQualityViolation(
                $"{Id}:{net.Key}", Id,
                $"Net '{net.Key}' crosses {crossing.Sum(c => c.Gaps)} gap(s) in the plane under it; route it over unbroken copper or stitch the split.",
                DefaultSeverity, Category, new Vector2L((first.Start.X + first.End.X) / 2, (first.Start.Y + first.End.Y) / 2),
                crossing.Select(c => (BoardItem)c.Track).ToList(), PenaltyValue, Confidence: Confidence,
                Occurrences: crossing.Sum(c => c.Gaps)));
        }

        return violations;
    }

    private static bool IsSupplyNet(string? net) => PowerNetClassifier.IsGround(net) || PowerNetClassifier.IsPositiveRail(net);

    /// <summary>Physical order of copper layers: F.Cu first, then In1…In30, B.Cu last.</summary>
    private static int StackRank(LayerId layer) => layer switch
    {
        LayerId.FCu => 0,
        LayerId.BCu => int.MaxValue,
        _ => (int)layer,
    };

    /// <summary>The nearest plane layer above and the nearest below the track's layer.</summary>
    private static IEnumerable<LayerId> ReferencePlanes(LayerId layer, List<LayerId> planeLayers)
    {
        int rank = StackRank(layer);
        var above = planeLayers.Where(p => StackRank(p) < rank).Cast<LayerId?>().LastOrDefault();
        var below = planeLayers.Where(p => StackRank(p) > rank).Cast<LayerId?>().FirstOrDefault();
        if (above is { } a) yield return a;
        if (below is { } b) yield return b;
    }

    /// <summary>
    /// Walks the track in 0.1 mm steps and counts each stretch off the plane that lies between two
    /// stretches over it.
    /// </summary>
    private static int GapsCrossed(Track track, List<List<Vector2L>> fills)
    {
        double length = Math.Sqrt(track.Start.SquaredDistanceTo(track.End));
        int steps = Math.Max(1, (int)Math.Ceiling(length / SampleStepNm));
        int gaps = 0;
        bool seenPlane = false, offPlane = false;
        for (int i = 0; i <= steps; i++)
        {
            var at = new Vector2L(
                track.Start.X + (long)Math.Round((track.End.X - track.Start.X) * (double)i / steps),
                track.Start.Y + (long)Math.Round((track.End.Y - track.Start.Y) * (double)i / steps));
            bool over = fills.Exists(fill => CopperPourConnectHelper.PointInPolygon(at, fill));
            if (over)
            {
                if (offPlane) gaps++;
                seenPlane = true;
                offPlane = false;
            }
            else if (seenPlane)
            {
                offPlane = true;
            }
        }

        return gaps;
    }
}
