/*
 * Execute owns the whole try loop: it counts the board's clearance findings once, lists the
 * candidate paths, then for each path commits tracks through the history and judges them with
 * ClearanceRule and ClearsPadsAndObstacles. Board and history are shared and mutated: a rejected
 * path is undone before the next one is tried, so each attempt is judged alone on the original
 * board plus its own tracks. ClearsPadsAndObstacles measures with Gap, which reuses the
 * segment-to-segment distance on a zero-length segment.
 */
using TorlaVo.Core.Drc;
using TorlaVo.Core.Drc.Rules;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Editing.Commands;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Routing.Guidance;

namespace TorlaVo.Core.Routing;

/// <summary>
/// Routes one connection on its layer and keeps it only when it verifies: the path is committed
/// through the edit history, then checked for copper clearance against every other net's tracks,
/// vias and pads (and the caller's extra via obstacles); a path that adds a violation is undone
/// and the next is tried. Paths are tried in order: the route guide's waypoints, the caller's
/// candidate waypoint lists, the straight segment, then the two one-corner paths.
/// </summary>
public static class RouteAndVerifyService
{
    public static RouteOutcome Execute(
        Board board,
        EditHistory history,
        RouteAndVerifyRequest request,
        LibraryService? libraryService = null,
        bool snapToGridChecked = false,
        DrcSettings? drcBatchContext = null,
        IReadOnlyList<IReadOnlyList<Vector2L>>? routingCandidates = null,
        IReadOnlyList<(Vector2L Center, long Radius)>? viaPadStackClearanceObstacle = null,
        RouteGuide? routeGuide = null)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(request);
        if (request.Start == request.End)
        {
            return RouteOutcome.AlreadyConnected;
        }

        var settings = drcBatchContext ?? new DrcSettings();
        // Only the count is compared later, so findings already on the board do not block routing;
        // a path passes when the total does not grow.
        int baseline = new ClearanceRule().Check(board, settings).Count;
        var paths = new List<IReadOnlyList<Vector2L>>();
        if (routeGuide is { Waypoints.Count: > 0 })
        {
            paths.Add([request.Start, .. routeGuide.Waypoints.Select(w => w.Position), request.End]);
        }

        foreach (var waypoints in routingCandidates ?? [])
        {
            paths.Add([request.Start, .. waypoints, request.End]);
        }

        paths.Add([request.Start, request.End]);
        // For Start (0,0) and End (10,5) the corners are (10,0) and (0,5); when the ends share an
        // X or Y, a corner equals an end and its zero-length leg is dropped below.
        paths.Add([request.Start, new Vector2L(request.End.X, request.Start.Y), request.End]);
        paths.Add([request.Start, new Vector2L(request.Start.X, request.End.Y), request.End]);

        bool tried = false;
        foreach (var path in paths)
        {
            // Consecutive points are paired into segments; repeated points, such as a waypoint
            // equal to Start, give no track.
            var segments = path.Zip(path.Skip(1)).Where(s => s.First != s.Second).ToList();
            if (segments.Count == 0)
            {
                continue;
            }

            tried = true;
            // The depth is read before executing, so UndoToDepth removes exactly this composite
            // command.
            int depth = history.UndoStackDepth;
            var tracks = segments.Select(s => new Track { Start = s.First, End = s.Second, Width = request.Width, Layer = request.Layer, NetCode = request.NetCode }).ToList();
            var commands = new List<IEditCommand>();
            foreach (var track in tracks)
            {
                commands.Add(new AddToListCommand<Track>(board.Tracks, track, "Routed track"));
                // Each track goes into both lists within one composite, so a single undo takes it
                // out of both.
                commands.Add(new AddToListCommand<object>(board.FileOrderedItems, track, "Routed track (file order)"));
            }

            history.Execute(new CompositeCommand("Route and verify", commands));
            if (new ClearanceRule().Check(board, settings).Count <= baseline && ClearsPadsAndObstacles(board, tracks, viaPadStackClearanceObstacle))
            {
                return RouteOutcome.Success;
            }

            history.UndoToDepth(depth);
        }

        return tried ? RouteOutcome.RolledBack : RouteOutcome.Failed;
    }

    private static bool ClearsPadsAndObstacles(Board board, List<Track> tracks, IReadOnlyList<(Vector2L Center, long Radius)>? obstacles)
    {
        long clearance = board.Setup.MinCopperClearance;
        foreach (var track in tracks)
        {
            double half = track.Width / 2.0;
            foreach (var pad in board.Footprints.SelectMany(f => f.Pads))
            {
                if (pad.NetCode == track.NetCode || !(pad.Padstack.Layers.IsEmpty || pad.Padstack.Layers.Contains(track.Layer)))
                {
                    continue;
                }

                var size = pad.Padstack.GetPrimaryCopperProps()?.Shape.Size ?? default;
                // Each pad is treated as a circle of half its larger side: a 1.2 x 0.8 mm pad gets
                // radius 0.6 mm.
                double padRadius = Math.Max(size.X, size.Y) / 2.0;
                // The edge gap is the centre distance less half the width and the radius: 1.0 mm,
                // width 0.2 and radius 0.6 leave 0.3 mm, rejected under a 0.35 mm clearance.
                if (Gap(track, pad.AbsolutePosition) - half - padRadius < clearance)
                {
                    return false;
                }
            }

            foreach (var (center, radius) in obstacles ?? [])
            {
                if (Gap(track, center) - half - radius < clearance)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Passing the point as both ends of a segment turns the segment distance into a
    /// point-to-segment distance.
    /// </summary>
    private static double Gap(Track track, Vector2L point) =>
        Math.Sqrt(SegmentGeometry.SquaredSegmentToSegmentDistance(track.Start, track.End, point, point));
}
