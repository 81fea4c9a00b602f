/*
 * Turns autoroute settings and a board into a plan, then routes the board's open ratsnest
 * connections one at a time. BuildPlan resolves hard net names to codes, derives a width for every
 * net and applies valid width overrides, recording a disposition for each intent item. Execute
 * consumes that plan on a background thread and rebuilds the ordered ratsnest after each round. It
 * hands each connection to RouteLine, which picks the copper layers both ends share and, for hard
 * nets, detour waypoints. The session deadline and time budget are rechecked before each
 * connection is started.
 */
using System.Diagnostics;
using System.Globalization;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Routing.Intent;

namespace TorlaVo.Core.Routing.Strategy;

/// <summary>
/// Core's autorouter: builds a validated plan from the settings and the board, then routes the
/// board's ratsnest connection by connection through <see cref="RouteAndVerifyService"/>, which
/// commits each path through the edit history and keeps it only when it adds no clearance fault.
/// Hard nets go first and also try detours around the straight path; the rest follow shortest
/// first. Each connection is tried on every copper layer both its ends reach, front first. Rounds
/// repeat on the remaining ratsnest while they make progress.
/// </summary>
public static class AutorouterOrchestrator
{
    /// <summary>
    /// Last-resort track width in nanometres (0.25 mm), used when the board setup gives neither a
    /// last nor a minimum trace width.
    /// </summary>
    private const long FallbackTrackWidthNm = 250_000;
    /// <summary>
    /// Upper bound on routing rounds; a further round only starts when the previous one shrank the
    /// ratsnest.
    /// </summary>
    private const int MaxRounds = 3;

    /// <summary>Detour offsets, in steps of track width plus clearance, tried for hard nets.</summary>
    private static readonly int[] DetourSteps = [1, -1, 2, -2, 4, -4];

    /// <summary>
    /// Each distinct hard name and each width override produces exactly one disposition, applied or
    /// skipped with a reason.
    /// </summary>
    public static AutoroutePlan BuildPlan(Board board, AutorouteSettings settings)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(settings);

        var dispositions = new List<IntentItemDisposition>();
        var hard = new List<int>();
        foreach (var name in settings.HardNetNames.Distinct(StringComparer.Ordinal))
        {
            // A name that is not found, or that resolves to a code of 0 or less, is reported as
            // skipped instead of failing the plan.
            if (board.Nets.TryGetCode(name, out var code) && code > 0)
            {
                hard.Add(code);
                dispositions.Add(new(IntentItemKind.CriticalNet, name, IntentItemAction.Applied, "routed first, with detours searched"));
            }
            else
            {
                dispositions.Add(new(IntentItemKind.CriticalNet, name, IntentItemAction.SkippedInvalid, "no net of this name on the board"));
            }
        }

        // Width for nets without a usable net class width. For example, LastTraceWidth 0 and
        // MinTrackWidth 150000 give 0.15 mm, and both 0 give 0.25 mm.
        var defaultWidth = board.Setup.LastTraceWidth > 0 ? board.Setup.LastTraceWidth
            : board.Setup.MinTrackWidth > 0 ? board.Setup.MinTrackWidth
            : FallbackTrackWidthNm;
        var widths = new Dictionary<int, long>();
        // Every net with a positive code gets an entry, so the override loop below can use this
        // dictionary to tell whether a code exists.
        foreach (var net in board.Nets.All.Where(n => n.NetCode > 0))
        {
            widths[net.NetCode] = board.NetClasses.TryGetValue(net.NetClassName, out var netClass) && netClass.TrackWidth > 0
                ? netClass.TrackWidth
                : defaultWidth;
        }

        // Sorting by code makes the dispositions come out in a stable order whatever the
        // dictionary's order.
        foreach (var (code, width) in settings.WidthOverridesNm.OrderBy(pair => pair.Key))
        {
            var target = board.Nets.GetByCode(code)?.Name ?? code.ToString(CultureInfo.InvariantCulture);
            if (!widths.ContainsKey(code))
            {
                dispositions.Add(new(IntentItemKind.NetClassAssignment, target, IntentItemAction.SkippedInvalid, "no net of this code on the board"));
            }
            else if (width < board.Setup.MinTrackWidth)
            {
                // An override under the board minimum is rejected, for example 100000 nm against a
                // 150000 nm minimum, and the net keeps its class or default width.
                dispositions.Add(new(IntentItemKind.NetClassAssignment, target, IntentItemAction.SkippedInvalid,
                    string.Create(CultureInfo.InvariantCulture, $"track width {width / 1e6:0.###} mm is under the board minimum {board.Setup.MinTrackWidth / 1e6:0.###} mm")));
            }
            else
            {
                widths[code] = width;
                dispositions.Add(new(IntentItemKind.NetClassAssignment, target, IntentItemAction.Applied,
                    string.Create(CultureInfo.InvariantCulture, $"track width {width / 1e6:0.###} mm")));
            }
        }

        return new AutoroutePlan(hard, widths, defaultWidth, BoardEnabledLayers.CopperLayers(board), dispositions);
    }

    /// <summary>
    /// Routes the board's ratsnest by <paramref name="plan"/> on a background thread. Stops starting
    /// connections when the settings' time budget is spent (the rest fail) or the session deadline
    /// passes (the rest are counted as skipped).
    /// </summary>
    public static Task<AutorouteExecutionResult> ExecuteAsync(
        Board board,
        EditHistory history,
        AutoroutePlan plan,
        AutorouteSettings settings,
        IProgress<AutorouteProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(settings);
        // The token stops a task that has not started yet, and Execute also checks it before each
        // connection.
        return Task.Run(() => Execute(board, history, plan, settings, progress, cancellationToken), cancellationToken);
    }

    private static AutorouteExecutionResult Execute(
        Board board,
        EditHistory history,
        AutoroutePlan plan,
        AutorouteSettings settings,
        IProgress<AutorouteProgress>? progress,
        CancellationToken cancellationToken)
    {
        // An unset budget gives 120 seconds, measured by the stopwatch from when the background
        // work starts.
        var budget = TimeSpan.FromSeconds(settings.TimeBudgetSeconds ?? AutorouteSettings.DefaultTimeBudgetSeconds);
        var watch = Stopwatch.StartNew();
        var routed = 0;
        var failures = new List<(string Net, string Reason)>();
        var skipped = 0;
        var deadlineExpired = false;

        var lines = OrderedLines(board, plan);
        // failures is cleared each round, so the result reports only the last round's failures,
        // while routed keeps counting across rounds.
        for (var round = 0; round < MaxRounds && lines.Count > 0; round++)
        {
            failures.Clear();
            for (var i = 0; i < lines.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var line = lines[i];
                var name = NameOf(board, line.NetCode);
                // The deadline is checked first, so when both limits have passed, the remaining
                // connections count as skipped rather than failed.
                if (settings.SessionDeadlineUtc is { } deadline && DateTime.UtcNow >= deadline)
                {
                    deadlineExpired = true;
                    // This count includes the current connection, which was not started.
                    skipped = lines.Count - i;
                    break;
                }

                if (watch.Elapsed >= budget)
                {
                    // When the budget runs out, every remaining connection is reported as a
                    // failure with the same reason.
                    failures.AddRange(lines.Skip(i).Select(rest => (NameOf(board, rest.NetCode), "time budget spent before it was tried")));
                    break;
                }

                if (RouteLine(board, history, plan, line) is { } reason)
                {
                    failures.Add((name, reason));
                }
                else
                {
                    routed++;
                }

                // Progress counts restart each round, because each round works through a freshly
                // built list.
                progress?.Report(new AutorouteProgress(i + 1, lines.Count, name));
            }

            // Either limit ends the whole run, not just the current round.
            if (deadlineExpired || watch.Elapsed >= budget)
            {
                break;
            }

            // The ratsnest is rebuilt from the board after this round's commits. If it did not
            // shrink, another round would repeat the same attempts, so the loop stops.
            var next = OrderedLines(board, plan);
            if (next.Count >= lines.Count)
            {
                break;
            }

            lines = next;
        }

        // One line per net, keeping that net's first reason, while the failure count passed on
        // still counts every connection.
        var failureLines = failures
            .GroupBy(f => f.Net, StringComparer.Ordinal)
            .Select(g => $"{g.Key}: {g.First().Reason}")
            .ToList();
        return new AutorouteExecutionResult(routed, failures.Count, failureLines, skipped, deadlineExpired, plan.IntentDispositions);
    }

    /// <summary>The ratsnest's connections, hard nets first in their order, then shortest first.</summary>
    private static List<RatsnestLine> OrderedLines(Board board, AutoroutePlan plan)
    {
        // A net's position in the hard list is its sort key; nets outside the list get
        // int.MaxValue and sort after all hard nets.
        var rank = plan.HardNetCodes.Select((code, index) => (code, index)).ToDictionary(p => p.code, p => p.index);
        // Net code is the final tie-break, so connections of equal distance come out in the same
        // order each time.
        return ConnectivityBuilder.Build(board).RatsnestLines
            .OrderBy(line => rank.GetValueOrDefault(line.NetCode, int.MaxValue))
            .ThenBy(line => line.Distance)
            .ThenBy(line => line.NetCode)
            .ToList();
    }

    /// <summary>Routes one connection; null when routed, else why not.</summary>
    private static string? RouteLine(Board board, EditHistory history, AutoroutePlan plan, RatsnestLine line)
    {
        // Only layers that both ends reach and the board enables can carry a direct track; an
        // empty set means no single-layer path exists.
        var layers = LayersAt(board, line.ClusterA, line.Start)
            .Intersection(LayersAt(board, line.ClusterB, line.End))
            .Intersection(plan.CopperLayers);
        if (layers.IsEmpty)
        {
            return "its ends share no copper layer (a via is needed)";
        }

        // A code without a plan entry uses the plan's default width.
        var width = plan.TrackWidthsNm.GetValueOrDefault(line.NetCode, plan.DefaultTrackWidthNm);
        // Only hard nets get detour waypoints; every other net passes null candidates.
        var detours = plan.HardNetCodes.Contains(line.NetCode)
            ? Detours(line.Start, line.End, width + board.Setup.MinCopperClearance)
            : null;
        foreach (var layer in layers)
        {
            var outcome = RouteAndVerifyService.Execute(
                board,
                history,
                new RouteAndVerifyRequest(line.Start, line.End, layer, width, line.NetCode),
                routingCandidates: detours);
            // The first success ends the attempt; any other outcome moves on to the next shared
            // layer.
            if (outcome is RouteOutcome.Success or RouteOutcome.AlreadyConnected)
            {
                return null;
            }
        }

        // This reason is returned only after every shared layer has failed.
        return "no path cleared other nets' copper on " + string.Join(", ", layers);
    }

    /// <summary>The copper layers the cluster's item at <paramref name="point"/> reaches; all copper for a zone.</summary>
    private static LayerSet LayersAt(Board board, CopperCluster cluster, Vector2L point)
    {
        var layers = LayerSet.Empty;
        foreach (var item in cluster.Items)
        {
            // Only items that sit exactly on the point contribute, except zones, whose layers
            // count wherever the point is. A via whose padstack lists no layers falls back to its
            // top and bottom layers.
            layers = layers.Union(item switch
            {
                Pad pad when pad.AbsolutePosition == point => LayerSet.Of(pad.Padstack.Layers.Where(l => ConnectivityBuilder.PadPresentsCopperOnLayer(pad, l)).ToArray()),
                Track track when track.Start == point || track.End == point => LayerSet.Of(track.Layer),
                TrackArc arc when arc.Start == point || arc.End == point => LayerSet.Of(arc.Layer),
                Via via when via.Position == point => via.Padstack.Layers.IsEmpty ? LayerSet.Of(via.TopLayer, via.BottomLayer) : via.Padstack.Layers,
                Zone zone => zone.Layers,
                _ => LayerSet.Empty,
            });
        }

        return layers;
    }

    /// <summary>One-waypoint detours: the midpoint pushed sideways by growing steps on either side.</summary>
    private static IReadOnlyList<IReadOnlyList<Vector2L>> Detours(Vector2L start, Vector2L end, long step)
    {
        // A zero-length connection has no direction to push sideways from, so no detours are
        // offered.
        var length = start.DistanceTo(end);
        if (length <= 0)
        {
            return [];
        }

        // Unit vector perpendicular to the line from start to end, rotated a quarter turn
        // counterclockwise.
        var (nx, ny) = (-(end.Y - start.Y) / length, (end.X - start.X) / length);
        var mid = new Vector2L((start.X + end.X) / 2, (start.Y + end.Y) / 2);
        // For example, start (0,0), end (10 mm,0) and step 0.45 mm give waypoints at (5 mm, ±0.45
        // mm), then ±0.9 mm, then ±1.8 mm, in DetourSteps order.
        return DetourSteps
            .Select(k => (IReadOnlyList<Vector2L>)[mid + new Vector2L((long)Math.Round(nx * k * step), (long)Math.Round(ny * k * step))])
            .ToList();
    }

    /// <summary>
    /// Falls back to the code as text when no net has that code.
    /// </summary>
    private static string NameOf(Board board, int netCode)
        => board.Nets.GetByCode(netCode)?.Name ?? netCode.ToString(CultureInfo.InvariantCulture);
}
