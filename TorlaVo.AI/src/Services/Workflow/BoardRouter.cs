using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Routing;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>Result of the autonomous board routing + copper-fill pass.</summary>
public sealed class BoardRouteOutcome
{
    public int UnconnectedBefore { get; init; }
    public int UnconnectedAfter { get; init; }
    public int TracksAdded { get; init; }
    public int ViasAdded { get; init; }
    public int RoutedNets { get; init; }
    public int FailedNets { get; init; }
    public int DeadlineSkippedNets { get; init; }
    public bool SessionDeadlineExpired { get; init; }
    public int NewClearanceViolations { get; init; }
    public bool EscalationRan { get; init; }
    public bool StrategyReliefRan { get; init; }
    public IReadOnlyList<string> UnclosedNets { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<TorlaVo.Core.Routing.Intent.IntentItemDisposition> IntentDispositions { get; init; }
    public TorlaVo.Core.Routing.RoutedCopperSnapshot? Snapshot { get; init; }
    public required string Summary { get; init; }
}

/// <summary>
/// Deterministic, autonomous routing pass that drives a placed project board to
/// electrical completion and refills copper pours. It reuses the existing
/// deterministic routing core rather than reimplementing it:
/// TorlaVo.Core (board + connectivity), TorlaVo.Core.Routing
/// (<see cref="RouteAndVerifyService"/>), and TorlaVo.Core.Editing
/// (<see cref="ZoneFiller"/>).
///
/// Strategy: route one or more connectivity passes (<see cref="RouteAndVerifyService"/>),
/// power nets first, and retry until the ratsnest is empty or no progress is made,
/// then let the board finisher close what remains. Track width
/// comes from board setup (<see cref="BoardSetup.LastTraceWidth"/> /
/// <see cref="BoardSetup.MinTrackWidth"/>), falling back to a conservative
/// default so power and data still get usable width. It then fills all copper
/// zones via <see cref="ZoneFiller.FillAllZones"/>.
///
/// Routing mutations are recorded through the caller-supplied
/// <see cref="EditHistory"/>.
/// </summary>
public static class BoardRouter
{
    private const string NetGnd = "GND";

    /// <summary>Fallback trace width (0.25 mm) if setup defines no default.</summary>
    private const long DefaultTrackWidthNm = 250_000L; // 0.25 mm

    /// <summary>Cap on connectivity passes (clear many unrouted traces).</summary>
    private const int MaxRoutingPasses = 6;

    /// <summary>
    /// Routes the loaded board through <paramref name="history"/>, refills all
    /// copper zones and reports completeness.
    /// </summary>
    public static BoardRouteOutcome RouteAndFill(
        Board board,
        EditHistory history,
        System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(board);
        System.ArgumentNullException.ThrowIfNull(history);

        int tracksBefore = board.Tracks.Count;
        int viasBefore = board.Vias.Count;

        // Use board-specific default trace width from setup, falling back to 0.25mm minimum
        long defaultWidth = ResolveDefaultWidth(board);

        // The first ratsnest count is kept apart from the running count so the summary reports the
        // true before-to-after change across every pass and the finisher.
        int beforeRoute = CountUnconnected(board);
        int remaining = beforeRoute;

        // Each pass rebuilds its requests from the current ratsnest, so connections closed in one
        // pass are not requested again in the next.
        for (int pass = 0; pass < MaxRoutingPasses && remaining > 0; pass++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            List<RouteAndVerifyRequest> requests = BuildRequests(board, defaultWidth);
            if (requests.Count == 0)
            {
                break;
            }

            foreach (RouteAndVerifyRequest request in requests)
            {
                // Each request is tried on its own; a failed route leaves its ratsnest line in
                // place for a later pass or for the finisher.
                _ = RouteAndVerifyService.Execute(
                    board,
                    history,
                    request,
                    libraryService: null,
                    snapToGridChecked: true,
                    drcBatchContext: null,
                    routingCandidates: null,
                    viaPadStackClearanceObstacle: null,
                    routeGuide: null);
            }

            int afterPass = CountUnconnected(board);
            // The loop stops as soon as a pass fails to lower the count, which bounds the work
            // even before the pass cap is reached.
            bool madeProgress = afterPass < remaining;
            remaining = afterPass;
            if (!madeProgress)
            {
                break;
            }
        }

        // The finisher always runs, even when the ratsnest is already empty, and uses the same
        // width as the passes.
        BoardFinisher.FinishRemaining(
            board,
            history,
            defaultWidth,
            cancellationToken: cancellationToken);

        // 2) Refill the pour through the editor fill engine.
        ZoneFiller.FillAllZones(board);

        int unconnectedAfter = CountUnconnected(board);
        // These counts are net changes, so copper removed during routing or finishing lowers the
        // reported numbers.
        int tracksAdded = board.Tracks.Count - tracksBefore;
        int viasAdded = board.Vias.Count - viasBefore;

        string summary = BuildSummary(
            board,
            before: beforeRoute,
            after: unconnectedAfter,
            tracksAdded,
            viasAdded,
            defaultWidth);

        // Only the counts and the summary are set here; the other outcome fields keep their
        // defaults.
        return new BoardRouteOutcome
        {
            UnconnectedBefore = beforeRoute,
            UnconnectedAfter = unconnectedAfter,
            TracksAdded = tracksAdded,
            ViasAdded = viasAdded,
            Summary = summary
        };
    }

    /// <summary>
    /// Runs routing and fill on a background thread (no UI).
    /// Marshal calls onto the UI thread before mutating an open document board.
    /// </summary>
    public static System.Threading.Tasks.Task<BoardRouteOutcome> RouteAndFillAsync(
        Board board,
        EditHistory history,
        System.Threading.CancellationToken cancellationToken = default)
        => System.Threading.Tasks.Task.Run(() => RouteAndFill(board, history, cancellationToken), cancellationToken);

    /// <summary>Drop fill polygons so external refill can recut (API smoke).</summary>
    public static void ClearZoneFillsForExternalRefill(Board board)
    {
        System.ArgumentNullException.ThrowIfNull(board);
        foreach (Zone zone in board.Zones)
        {
            zone.FilledPolygons.Clear();
        }
    }

    private static int CountUnconnected(Board board)
        => TorlaVo.Core.Model.Connectivity.ConnectivityBuilder.Build(board).RatsnestLines.Count;

    private static List<RouteAndVerifyRequest> BuildRequests(Board board, long width)
    {
        TorlaVo.Core.Model.Connectivity.ConnectivityState state = TorlaVo.Core.Model.Connectivity.ConnectivityBuilder.Build(board);
        // Power and ground connections come first, then the shortest ones, so the most critical
        // and the cheapest links take routing space before longer signal runs. Every request is
        // placed on the front copper layer.
        return state.RatsnestLines
            .OrderByDescending(line => IsPowerNet(board.Nets.GetByCode(line.NetCode)?.Name))
            .ThenBy(line => line.Distance)
            .Select(line => new RouteAndVerifyRequest(line.Start, line.End, LayerId.FCu, width, line.NetCode))
            .ToList();
    }

    /// <summary>
    /// The order of preference is the last used trace width, then the minimum track width, then
    /// 0.25 mm; a zero or negative setting falls through to the next choice.
    /// </summary>
    private static long ResolveDefaultWidth(Board board)
    {
        long last = board.Setup.LastTraceWidth;
        if (last > 0)
        {
            return last;
        }

        long min = board.Setup.MinTrackWidth;
        if (min > 0)
        {
            return min;
        }

        return DefaultTrackWidthNm;
    }

    private static bool IsPowerNet(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // Names are matched by prefix (VCC, VDD, PWR, "+"), so "+3V3" and "VCC_IO" count as power,
        // while GND, AGND and DGND must match exactly, ignoring case.
        return name.StartsWith("VCC", System.StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("VDD", System.StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("PWR", System.StringComparison.OrdinalIgnoreCase)
            || name.StartsWith('+')
            || name.Equals(NetGnd, System.StringComparison.OrdinalIgnoreCase)
            || name.Equals("AGND", System.StringComparison.OrdinalIgnoreCase)
            || name.Equals("DGND", System.StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildSummary(
        Board board,
        int before,
        int after,
        int tracksAdded,
        int viasAdded,
        long widthNm)
    {
        // When there is no GND net, -1 is used so that no zone can match it, and the summary then
        // reports false.
        bool gndHasFill = board.Zones.Any(z =>
            z.NetCode == (board.Nets.GetByName(NetGnd)?.NetCode ?? -1)
            && z.FilledPolygons.Values.Any(polys => polys.Count > 0));

        // Widths are in nanometres, so 250000 nm prints as "0.25 mm".
        string head = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"GND zone filled: {gndHasFill}. Unconnected {before} -> {after}; " +
            $"added {tracksAdded} track(s), {viasAdded} via(s) at {widthNm / 1e6:0.###} mm.");

        if (after == 0)
        {
            return head + " Board is electrically complete.";
        }

        // The ratsnest is rebuilt here to list the nets still open, with the most unconnected
        // first; a net with no name appears as NET followed by its code.
        TorlaVo.Core.Model.Connectivity.ConnectivityState state = TorlaVo.Core.Model.Connectivity.ConnectivityBuilder.Build(board);
        IEnumerable<string> byNet = state.RatsnestLines
            .GroupBy(line => board.Nets.GetByCode(line.NetCode)?.Name ?? $"NET{line.NetCode}")
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Key, System.StringComparer.Ordinal)
            .Select(g => $"{g.Key} ({g.Count()})");
        return head + " Remaining unconnected nets: " + string.Join(", ", byNet) + ".";
    }
}
