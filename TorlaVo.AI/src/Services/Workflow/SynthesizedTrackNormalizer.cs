using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Brings a synthesized board's straight tracks to one canonical form, so that a saved and reloaded
/// board needs no further change: zero-length segments are dropped, a segment repeated on the same
/// net, layer and width is kept once, and two collinear segments of one net, layer and width that
/// continue each other through a point where nothing else ends (no third track end, no via) become
/// one segment. Merging never changes the copper, only how it is written. Returns the number of
/// segments removed.
/// </summary>
public static class SynthesizedTrackNormalizer
{
    public static int Normalize(Board board)
    {
        ArgumentNullException.ThrowIfNull(board);
        int removed = 0;
        bool changed = true;
        while (changed)
        {
            changed = false;
            var seen = new HashSet<(int, Core.Model.Layers.LayerId, long, Vector2L, Vector2L)>();
            foreach (var track in board.Tracks.ToList())
            {
                var (low, high) = Ordered(track.Start, track.End);
                if (track.Start == track.End || !seen.Add((track.NetCode, track.Layer, track.Width, low, high)))
                {
                    Remove(board, track);
                    removed++;
                    changed = true;
                }
            }
            foreach (var track in board.Tracks.Where(track => !track.IsLocked).ToList())
            {
                if (!board.Tracks.Contains(track)) continue;
                foreach (var point in new[] { track.Start, track.End })
                {
                    if (board.Vias.Exists(via => via.Position == point)) continue;
                    var ends = board.Tracks.Where(other => other.Layer == track.Layer && (other.Start == point || other.End == point)).ToList();
                    int arcEnds = board.Arcs.Count(arc => arc.Layer == track.Layer && (arc.Start == point || arc.End == point));
                    if (ends.Count != 2 || arcEnds != 0) continue;
                    var next = ends[0] == track ? ends[1] : ends[0];
                    if (next.IsLocked || next.NetCode != track.NetCode || next.Width != track.Width) continue;
                    var far = track.Start == point ? track.End : track.Start;
                    var nextFar = next.Start == point ? next.End : next.Start;
                    if (!ContinuesStraight(far, point, nextFar)) continue;
                    if (track.Start == point) track.Start = nextFar; else track.End = nextFar;
                    Remove(board, next);
                    removed++;
                    changed = true;
                    break;
                }
            }
        }
        return removed;
    }

    /// <summary>True when b lies on the straight line from a to c, strictly between them.</summary>
    private static bool ContinuesStraight(Vector2L a, Vector2L b, Vector2L c)
    {
        long abx = b.X - a.X, aby = b.Y - a.Y, bcx = c.X - b.X, bcy = c.Y - b.Y;
        return (Int128)abx * bcy - (Int128)aby * bcx == 0 && (Int128)abx * bcx + (Int128)aby * bcy > 0;
    }

    private static (Vector2L, Vector2L) Ordered(Vector2L a, Vector2L b)
        => a.X < b.X || a.X == b.X && a.Y <= b.Y ? (a, b) : (b, a);

    private static void Remove(Board board, Track track)
    {
        board.Tracks.Remove(track);
        board.FileOrderedItems.Remove(track);
    }
}
