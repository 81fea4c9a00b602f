using TorlaVo.Core.Editing;
using TorlaVo.Core.Editing.Commands;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Removes acute track corners (acid traps): where exactly two straight tracks of one net meet end
/// to end on a layer, away from vias and pad copper, at an angle under 90°, the corner is cut by a
/// chamfer. Each leg is shortened by up to twice the track width (never more than half the leg) and
/// a segment joins the two new ends; the chamfer turns at 90° plus half the old angle at both ends,
/// so no acute corner is left, and it stays inside the old corner's wedge. Tracks in the exempt set
/// are left alone. Each pass is one undoable edit; passes repeat until none is found or the limit.
/// Returns the number of corners rewritten.
/// </summary>
public static class AcuteCornerRewriter
{
    public static int Apply(Board board, EditHistory history, IReadOnlySet<Track> exempt, int maxPasses)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(exempt);
        int rewritten = 0;
        for (int pass = 0; pass < maxPasses; pass++)
        {
            var commands = new List<IEditCommand>();
            var used = new HashSet<Track>();
            foreach (var track in board.Tracks)
            {
                if (used.Contains(track) || exempt.Contains(track)) continue;
                foreach (var point in new[] { track.Start, track.End })
                {
                    var ends = board.Tracks.Where(other => other.Layer == track.Layer && (other.Start == point || other.End == point)).ToList();
                    if (ends.Count != 2) continue;
                    var other = ends[0] == track ? ends[1] : ends[0];
                    if (used.Contains(other) || exempt.Contains(other) || other.NetCode != track.NetCode) continue;
                    if (board.Vias.Exists(via => via.Position == point) || OnPadCopper(board, point)) continue;
                    var a = track.Start == point ? track.End : track.Start;
                    var b = other.Start == point ? other.End : other.Start;
                    double ax = a.X - point.X, ay = a.Y - point.Y, bx = b.X - point.X, by = b.Y - point.Y;
                    double lengthA = Math.Sqrt(ax * ax + ay * ay), lengthB = Math.Sqrt(bx * bx + by * by);
                    // A positive dot product means the legs are less than 90° apart.
                    if (lengthA < 1 || lengthB < 1 || ax * bx + ay * by <= 0) continue;
                    double cut = Math.Min(2.0 * Math.Max(track.Width, other.Width), Math.Min(lengthA, lengthB) / 2);
                    if (cut < 1) continue;
                    var q1 = new Vector2L(point.X + (long)Math.Round(ax / lengthA * cut), point.Y + (long)Math.Round(ay / lengthA * cut));
                    var q2 = new Vector2L(point.X + (long)Math.Round(bx / lengthB * cut), point.Y + (long)Math.Round(by / lengthB * cut));
                    if (q1 == q2) continue;
                    Replace(board, commands, track, [(a, q1)]);
                    Replace(board, commands, other, [(q2, b)]);
                    Replace(board, commands, null, [(q1, q2)], track);
                    used.Add(track);
                    used.Add(other);
                    rewritten++;
                    break;
                }
            }
            if (commands.Count == 0) break;
            history.Execute(new CompositeCommand("Rewrite acute track corners", commands));
        }
        return rewritten;
    }

    /// <summary>Queues removal of <paramref name="old"/> (when given) and the new segments, like <paramref name="template"/>.</summary>
    private static void Replace(Board board, List<IEditCommand> commands, Track? old, (Vector2L Start, Vector2L End)[] segments, Track? template = null)
    {
        var source = old ?? template!;
        if (old is not null)
        {
            commands.Add(new RemoveFromListCommand<Track>(board.Tracks, old, "Acute corner track"));
            commands.Add(new RemoveFromListCommand<object>(board.FileOrderedItems, old, "Acute corner track (file order)"));
        }
        foreach (var (start, end) in segments)
        {
            var track = new Track { Start = start, End = end, Width = source.Width, Layer = source.Layer, NetCode = source.NetCode };
            commands.Add(new AddToListCommand<Track>(board.Tracks, track, "Acute corner track"));
            commands.Add(new AddToListCommand<object>(board.FileOrderedItems, track, "Acute corner track (file order)"));
        }
    }

    /// <summary>True when the point lies within a pad's copper (its largest half-size around the pad centre).</summary>
    private static bool OnPadCopper(Board board, Vector2L point)
        => board.Footprints.Any(footprint => footprint.Pads.Any(pad =>
        {
            var size = pad.Padstack.GetPrimaryCopperProps()?.Shape.Size ?? default;
            long reach = Math.Max(size.X, size.Y) / 2;
            return ZoneFiller.PadWorldPosition(pad, footprint).SquaredDistanceTo(point) <= (double)reach * reach;
        }));
}
