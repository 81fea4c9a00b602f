/*
 * Routes a placed board in a fixed sequence of passes and returns a counted outcome with a text
 * summary. A first autoroute pass is followed by the deterministic finisher and a zone refill.
 * While airwires remain and the session deadline has not passed, up to two strategy-relief passes
 * and up to two escalation passes run, each followed by the same finish-and-refill step. An
 * optional normalization step then finishes the remaining nets one at a time and keeps each result
 * only if it passes its checks. Counts taken before routing (tracks, vias, airwires, DRC violation
 * ids, copper ids) are compared with the final board to report what routing added.
 */
using System.Diagnostics;
using TorlaVo.AI.Acceptance.Board;
using TorlaVo.AI.Ir.Generation;
using TorlaVo.AI.Ir.Intent.Routing;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Drc.Rules;
using TorlaVo.Core.Editing;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.DesignIntent;
using TorlaVo.Core.Model.Types;
using TorlaVo.Core.Routing;
using TorlaVo.Core.Routing.Strategy;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Deterministic router for specification-generated boards after component placement.
/// It builds the validated Core autoroute plan, runs a bounded set of retry passes,
/// and lets Core's executor insert copper and vias.
/// </summary>
public static class SpecDrivenBoardRouter
{
    /// <summary>
    /// Fallback trace width in nanometres (0.25 mm), used only when neither the last trace width
    /// nor the minimum track width in the board setup is positive.
    /// </summary>
    private const long DefaultTrackWidthNm = 250_000;
    /// <summary>
    /// Grace period added to the session deadline to form the finisher deadline. With a session
    /// deadline of 12:00:00 UTC, the finishers may keep working until 12:01:00.
    /// </summary>
    private static readonly TimeSpan FinishAllowance = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Signature of one autoroute pass. RouteAndFillCoreAsync calls every pass through this
    /// delegate, so a caller can substitute the pass; the public entry points pass
    /// ExecuteProductionPassAsync.
    /// </summary>
    internal delegate Task<AutorouteExecutionResult> RoutePassExecutor(
        Board board,
        EditHistory history,
        AutorouteSettings settings,
        CancellationToken cancellationToken);

    /// <summary>
    /// Signature of the single-net finisher used by FinishNormalizedResidualsCore, so the per-net
    /// finish step can be substituted while the accept-or-undo logic stays the same.
    /// </summary>
    internal delegate int FinishNetExecutor(
        Board board,
        EditHistory history,
        int netCode,
        long trackWidth,
        long escapeViaDiameterNm,
        long escapeViaDrillNm,
        DateTime? finishDeadlineUtc,
        CancellationToken cancellationToken);

    /// <summary>
    /// Public entry point that uses the production pass and skips residual normalization. Design
    /// intent and strategy are optional here, and escape-via sizes default to zero.
    /// </summary>
    public static Task<BoardRouteOutcome> RouteAndFillAsync(
        Board board,
        EditHistory history,
        DesignIntent? designIntent = null,
        long escapeViaDiameterNm = 0,
        long escapeViaDrillNm = 0,
        AppliedRoutingStrategy? routingStrategy = null,
        DateTime? sessionDeadlineUtc = null,
        CancellationToken cancellationToken = default)
        => RouteAndFillCoreAsync(
            board,
            history,
            designIntent,
            escapeViaDiameterNm,
            escapeViaDrillNm,
            routingStrategy,
            ExecuteProductionPassAsync,
            sessionDeadlineUtc,
            false,
            cancellationToken);

    /// <summary>
    /// Entry point for generated boards where intent and strategy are required, and the caller
    /// chooses whether FinishNormalizedResiduals runs at the end.
    /// </summary>
    internal static Task<BoardRouteOutcome> RouteAndFillGeneratedAsync(
        Board board,
        EditHistory history,
        DesignIntent designIntent,
        long escapeViaDiameterNm,
        long escapeViaDrillNm,
        AppliedRoutingStrategy routingStrategy,
        DateTime? sessionDeadlineUtc,
        bool normalizeSynthesizedResiduals,
        CancellationToken cancellationToken)
        => RouteAndFillCoreAsync(
            board,
            history,
            designIntent,
            escapeViaDiameterNm,
            escapeViaDrillNm,
            routingStrategy,
            ExecuteProductionPassAsync,
            sessionDeadlineUtc,
            normalizeSynthesizedResiduals,
            cancellationToken);

    /// <summary>
    /// Holds all routing state in locals (routed, finished, unconnectedAfter,
    /// deadlineSuppressedAPass) that the local functions below capture and update. Because of that,
    /// the order of the statements decides what the outcome reports. For example, routed always
    /// holds the result of the most recent pass, not the first one.
    /// </summary>
    internal static async Task<BoardRouteOutcome> RouteAndFillCoreAsync(
        Board board,
        EditHistory history,
        DesignIntent? designIntent,
        long escapeViaDiameterNm,
        long escapeViaDrillNm,
        AppliedRoutingStrategy? routingStrategy,
        RoutePassExecutor executeRoutePass,
        DateTime? sessionDeadlineUtc,
        bool normalizeSynthesizedResiduals,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(executeRoutePass);

        // The session deadline only stops new passes from starting; the finishers run against
        // their own grace window past the session deadline.
        var finishDeadlineUtc = sessionDeadlineUtc.HasValue
            ? sessionDeadlineUtc.Value + FinishAllowance
            : (DateTime?)null;
        // Set only by ShouldStopStartingPasses. It makes the outcome report a deadline stop even
        // when no pass itself saw the deadline expire.
        bool deadlineSuppressedAPass = false;

        // These three counts are taken before any copper is added; the tracks-added, vias-added
        // and airwire figures in the summary are differences against them.
        var initialTrackCount = board.Tracks.Count;
        var initialViaCount = board.Vias.Count;
        var initialUnconnected = ConnectivityBuilder.Build(board).RatsnestLines.Count;

        // Snapshot the ids of every track, arc, and via that existed before this router ran, so
        // the relief reset never rips copper that did not come from this router.
        var preExistingCopperIds = new HashSet<Guid>(
            board.Tracks.Select(t => t.Id)
                .Concat(board.Arcs.Select(a => a.Id))
                .Concat(board.Vias.Select(v => v.Id)));

        // Baseline the DRC findings by violation id so only errors routing actually adds are
        // counted as introduced.
        var serializerProbe = KicadPcbParser.Parse(KicadPcbSerializer.Serialize(board));
        // Error limits are turned off so that every baseline violation is recorded. The baseline
        // runs on a serialized-and-reparsed copy of the board, so the later comparison against the
        // live board depends on violation ids matching across that round trip.
        var baselineIds = DrcEngine.CreateDefault()
            .Run(serializerProbe, new DrcSettings { ApplyErrorLimits = false })
            .Violations.Select(violation => violation.ViolationId)
            .ToHashSet(StringComparer.Ordinal);

        // routingStrategy, if present, changes the fresh production settings in place. The
        // resulting settings object is kept because its WidthOverridesNm keys and
        // TimeBudgetSeconds are read again by the relief and escalation steps.
        var settings = AutorouteSettings.CreateValidatedProduction(designIntent);
        routingStrategy?.ApplyTo(settings, board);
        settings.SessionDeadlineUtc = sessionDeadlineUtc;

        var watch = Stopwatch.StartNew();
        // The first pass always runs, even if the session deadline has already passed; the
        // deadline is only checked before the later passes start.
        var routed = await executeRoutePass(board, history, settings, cancellationToken).ConfigureAwait(false);

        // Width used by every finisher call in this method: the last trace width if positive,
        // otherwise the minimum track width, otherwise DefaultTrackWidthNm.
        var trackWidth = board.Setup.LastTraceWidth > 0 ? board.Setup.LastTraceWidth : board.Setup.MinTrackWidth;
        if (trackWidth <= 0) trackWidth = DefaultTrackWidthNm;
        var finished = BoardFinisher.FinishRemaining(
            board,
            history,
            trackWidth,
            escapeViaDiameterNm,
            escapeViaDrillNm,
            finishDeadlineUtc,
            cancellationToken);

        // Zones are refilled before the ratsnest is counted, so nets joined only through a zone
        // fill are not counted as airwires.
        ZoneFiller.FillAllZones(board);
        var unconnectedAfter = ConnectivityBuilder.Build(board).RatsnestLines.Count;

        // Strategy relief: reset the nets the strategy widened and re-solve with the promoted
        // nets kept hard; if airwires remain, reset every routed net and re-solve without promotion.
        var strategyReliefRan = false;
        // Relief runs only when airwires remain, a strategy is present and changes something, and
        // the deadline still allows a new pass. The first relief rips only the nets the strategy
        // gave width overrides.
        if (unconnectedAfter > 0 && routingStrategy is { HasEffect: true } && !ShouldStopStartingPasses())
        {
            strategyReliefRan = true;
            await ResetResidualNetsAsync(
                new HashSet<int>(settings.WidthOverridesNm.Keys),
                BuildReliefSettings(designIntent!, routingStrategy, keepPromotion: true));

            // unconnectedAfter is checked again here because ResetResidualNetsAsync has just
            // updated it. If the first relief closed every airwire, the wider reset is skipped.
            if (unconnectedAfter > 0 && !ShouldStopStartingPasses())
            {
                // The net set is collected from copper currently on the board, so it covers every
                // net that has tracks, arcs or vias, including nets that only have pre-existing
                // copper. That pre-existing copper is still protected by the id filter in
                // ResetResidualNetsAsync.
                await ResetResidualNetsAsync(
                    new HashSet<int>(
                        board.Tracks.Select(t => t.NetCode)
                            .Concat(board.Arcs.Select(a => a.NetCode))
                            .Concat(board.Vias.Select(v => v.NetCode))),
                    BuildReliefSettings(designIntent!, routingStrategy, keepPromotion: false));
            }
        }

        // Bounded escalation: retry once with 2x time, then once more with the unresolved nets
        // forced hard.
        var escalationRan = false;
        // Escalation runs whether or not relief ran, as long as airwires remain and the deadline
        // allows it.
        if (unconnectedAfter > 0 && !ShouldStopStartingPasses())
        {
            escalationRan = true;
            // Zone fills are cleared before every later pass and refilled afterwards, so each pass
            // routes against a board without filled copper.
            BoardRouter.ClearZoneFillsForExternalRefill(board);
            var escalation = AutorouteSettings.CreateValidatedProduction(designIntent);
            // After relief, the strategy's adjustments are left out of the escalation settings;
            // without relief, escalation routes with them.
            if (!strategyReliefRan)
            {
                routingStrategy?.ApplyTo(escalation, board);
            }

            // Doubles the first pass's budget, with 120 seconds assumed when none was set. A base
            // of 90 gives 180, and an unset base gives 240.
            escalation.TimeBudgetSeconds = 2 * (settings.TimeBudgetSeconds ?? 120);
            escalation.SessionDeadlineUtc = sessionDeadlineUtc;
            routed = await executeRoutePass(board, history, escalation, cancellationToken).ConfigureAwait(false);
            finished += BoardFinisher.FinishRemaining(
                board,
                history,
                trackWidth,
                escapeViaDiameterNm,
                escapeViaDrillNm,
                finishDeadlineUtc,
                cancellationToken);
            ZoneFiller.FillAllZones(board);
            unconnectedAfter = ConnectivityBuilder.Build(board).RatsnestLines.Count;

            if (unconnectedAfter > 0 && !ShouldStopStartingPasses())
            {
                BoardRouter.ClearZoneFillsForExternalRefill(board);
                // Net names come from the current ratsnest census and from the failure list of the
                // escalation pass that just ran, so the forced pass targets nets that are still
                // unresolved.
                var failedNetNames = CollectFailedNetNames(
                    routed,
                    BoardConnectivityCensus.DescribeRatsnest(board, ConnectivityBuilder.Build(board)));
                // Passes the original settings' budget, not the already doubled escalation budget.
                // The forced pass therefore also gets twice the base (240 seconds for an unset
                // base), not four times it.
                var forced = BuildEscalationSettings(designIntent!, failedNetNames, settings.TimeBudgetSeconds);
                forced.SessionDeadlineUtc = sessionDeadlineUtc;
                routed = await executeRoutePass(board, history, forced, cancellationToken).ConfigureAwait(false);
                finished += BoardFinisher.FinishRemaining(
                    board,
                    history,
                    trackWidth,
                    escapeViaDiameterNm,
                    escapeViaDrillNm,
                    finishDeadlineUtc,
                    cancellationToken);
                ZoneFiller.FillAllZones(board);
                unconnectedAfter = ConnectivityBuilder.Build(board).RatsnestLines.Count;
            }
        }

        // Runs whenever requested, even if a pass was suppressed by the session deadline. It uses
        // the later finish deadline and updates its own unconnected count.
        if (normalizeSynthesizedResiduals)
        {
            finished += FinishNormalizedResiduals(
                board,
                history,
                trackWidth,
                escapeViaDiameterNm,
                escapeViaDrillNm,
                finishDeadlineUtc,
                cancellationToken);
            unconnectedAfter = ConnectivityBuilder.Build(board).RatsnestLines.Count;
        }

        watch.Stop();
        // Ratsnest descriptions are built only when airwires remain; otherwise the census is an
        // empty array and the summary gets no "Unclosed" part.
        var unclosedCensus = unconnectedAfter > 0
            ? BoardConnectivityCensus.DescribeRatsnest(board, ConnectivityBuilder.Build(board))
            : Array.Empty<string>();
        var introduced = 0;
        foreach (var violation in DrcEngine.CreateDefault()
                     .Run(board, new DrcSettings { ApplyErrorLimits = false }).Violations)
        {
            // A violation counts as introduced only if it was not in the baseline, is not
            // excluded, has Error severity, and belongs to a rule listed as one routing can cause.
            if (baselineIds.Contains(violation.ViolationId)
                || violation.IsExcluded
                || violation.Severity != DrcSeverity.Error
                || !RoutingDrcRuleIds.IntroducedByRouting.Contains(violation.RuleId))
            {
                continue;
            }

            introduced++;
        }
        // These are net changes in count, so copper removed by a relief reset is subtracted from
        // copper added elsewhere.
        var tracksAdded = board.Tracks.Count - initialTrackCount;
        var viasAdded = board.Vias.Count - initialViaCount;
        // Snapshot of the routed copper as the board stands at the end, after every pass, finisher
        // and refill.
        var committedSnapshot = RoutedCopperSnapshot.Capture(board);

        var reliefSuffix = strategyReliefRan
            ? " One completion-preserving strategy-relief pass ran."
            : string.Empty;
        var escalationSuffix = escalationRan
            ? " One bounded 2x-budget escalation ran."
            : string.Empty;
        var unclosed = unclosedCensus.Count > 0 ? " Unclosed: " + string.Join("; ", unclosedCensus) + "." : string.Empty;
        // A session deadline stop is reported as a partial outcome: whether the deadline stopped
        // routing (observed by the routing pass or by a pass this router suppressed), and how
        // many edges were never attempted because of it.
        var sessionDeadlineExpired = routed.SessionDeadlineExpired || deadlineSuppressedAPass;
        // Taken from the last pass only, because routed is reassigned after every pass.
        var deadlineSkippedCopperTasks = routed.DeadlineSkippedCount;
        var deadlineSuffix
            = !sessionDeadlineExpired ? string.Empty
            : deadlineSkippedCopperTasks > 0
                ? $" PARTIAL: the session deadline stopped routing with {deadlineSkippedCopperTasks} " +
                  "edge(s) never attempted; completed copper was kept."
                : " PARTIAL: the session deadline stopped further routing passes from starting; " +
                  "completed copper was kept.";
        // Uses the invariant culture so the numbers in the summary do not depend on the machine's
        // locale.
        var summary = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Validated autorouter completed {routed.RoutedCount} task(s), failed {routed.FailedCount}, " +
            $"and the deterministic finisher closed {finished} residual edge(s) in " +
            $"{watch.ElapsedMilliseconds} ms. Unconnected {initialUnconnected} -> {unconnectedAfter}; " +
            $"added {tracksAdded} track(s), {viasAdded} via(s); " +
            $"new clearance violations: {introduced}.{reliefSuffix}{escalationSuffix}{deadlineSuffix}{unclosed}");

        // RoutedNets, FailedNets and IntentDispositions come from the last pass that ran.
        // UnconnectedAfter reflects the board after normalization when normalization ran.
        return new BoardRouteOutcome
        {
            UnconnectedBefore = initialUnconnected,
            UnconnectedAfter = unconnectedAfter,
            TracksAdded = tracksAdded,
            ViasAdded = viasAdded,
            RoutedNets = routed.RoutedCount,
            FailedNets = routed.FailedCount,
            DeadlineSkippedNets = deadlineSkippedCopperTasks,
            SessionDeadlineExpired = sessionDeadlineExpired,
            NewClearanceViolations = introduced,
            IntentDispositions = routed.IntentDispositions,
            Snapshot = committedSnapshot,
            EscalationRan = escalationRan,
            StrategyReliefRan = strategyReliefRan,
            UnclosedNets = unclosedCensus,
            Summary = summary,
        };

        // Net-scoped reset + re-solve used by the strategy-relief passes above. Tracks, arcs and
        // vias that existed before this router ran (preExistingCopperIds) are always preserved.
        async Task ResetResidualNetsAsync(HashSet<int> ripNetCodes, AutorouteSettings reliefSettings)
        {
            // The relief settings get the same session deadline as every other pass, so the
            // routing pass can stop partway and report skipped edges.
            reliefSettings.SessionDeadlineUtc = sessionDeadlineUtc;

            BoardRouter.ClearZoneFillsForExternalRefill(board);

            // An empty net set removes nothing, and the re-solve still runs on the existing
            // copper.
            if (ripNetCodes.Count > 0)
            {
                board.Tracks.RemoveAll(t => ripNetCodes.Contains(t.NetCode)
                                            && !preExistingCopperIds.Contains(t.Id));
                board.Arcs.RemoveAll(a => ripNetCodes.Contains(a.NetCode)
                                          && !preExistingCopperIds.Contains(a.Id));
                board.Vias.RemoveAll(v => ripNetCodes.Contains(v.NetCode)
                                          && !preExistingCopperIds.Contains(v.Id));
            }

            // The relief result replaces routed, and finished-edge counts from the finisher are
            // added to the running total rather than replacing it.
            var redone = await executeRoutePass(board, history, reliefSettings, cancellationToken)
                .ConfigureAwait(false);
            routed = redone;
            finished += BoardFinisher.FinishRemaining(
                board,
                history,
                trackWidth,
                escapeViaDiameterNm,
                escapeViaDrillNm,
                finishDeadlineUtc,
                cancellationToken);
            ZoneFiller.FillAllZones(board);
            unconnectedAfter = ConnectivityBuilder.Build(board).RatsnestLines.Count;
        }

        // The session deadline only decides whether the next pass starts; a pass that is
        // suppressed this way is recorded so the outcome reports the deadline stop.
        bool ShouldStopStartingPasses()
        {
            // Returns false when there is no deadline or it is still in the future. Otherwise it
            // has the side effect of setting deadlineSuppressedAPass, so any call that returns
            // true marks the outcome as partial.
            if (sessionDeadlineUtc is not { } deadline || DateTime.UtcNow < deadline)
            {
                return false;
            }

            deadlineSuppressedAPass = true;
            return true;
        }
    }

    /// <summary>
    /// Production wiring of FinishNormalizedResidualsCore, which hands each net to
    /// BoardFinisher.FinishNet with the same width, via sizes and deadline.
    /// </summary>
    internal static int FinishNormalizedResiduals(
        Board board,
        EditHistory history,
        long trackWidth,
        long escapeViaDiameterNm,
        long escapeViaDrillNm,
        DateTime? finishDeadlineUtc,
        CancellationToken cancellationToken)
        => FinishNormalizedResidualsCore(
            board,
            history,
            trackWidth,
            escapeViaDiameterNm,
            escapeViaDrillNm,
            finishDeadlineUtc,
            (target, currentHistory, net, width, viaDiameter, viaDrill, deadline, token) =>
                BoardFinisher.FinishNet(
                    target,
                    currentHistory,
                    net,
                    width,
                    viaDiameter,
                    viaDrill,
                    deadline,
                    token),
            cancellationToken);

    /// <summary>
    /// Returns the total number of ratsnest edges removed by accepted per-net finishes. Each net's
    /// change is either kept as one coalesced history entry or rolled back to the undo depth
    /// recorded before that net.
    /// </summary>
    internal static int FinishNormalizedResidualsCore(
        Board board,
        EditHistory history,
        long trackWidth,
        long escapeViaDiameterNm,
        long escapeViaDrillNm,
        DateTime? finishDeadlineUtc,
        FinishNetExecutor finishNet,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(finishNet);

        // Zone fills are cleared and synthesized tracks are normalized before the ratsnest is
        // read, so the list of nets to finish reflects the normalized copper. Fills are restored
        // at the end.
        BoardRouter.ClearZoneFillsForExternalRefill(board);
        SynthesizedTrackNormalizer.Normalize(board);

        var finished = 0;
        // When the finish deadline has already passed, no nets are attempted, but zones are still
        // refilled and 0 is returned.
        if (finishDeadlineUtc is null || DateTime.UtcNow < finishDeadlineUtc.Value)
        {
            // Net codes that are zero or lower are skipped. Nets are visited once each in
            // ascending code order, so the order is the same on every run. The list is copied
            // first because finishNet changes the board.
            foreach (var net in ConnectivityBuilder.Build(board, checkDanglingEnds: true).RatsnestLines
                         .Select(line => line.NetCode)
                         .Where(netCode => netCode > 0)
                         .Distinct()
                         .Order()
                         .ToArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Checked before each net, so a net that has already started is always allowed to
                // finish or roll back.
                if (finishDeadlineUtc is { } deadline && DateTime.UtcNow >= deadline)
                {
                    break;
                }

                var beforeEdges = CountRatsnestEdges(board, net);
                // A net can lose all its edges from a change made to an earlier net in this loop;
                // such nets are skipped without any change to the history.
                if (beforeEdges == 0)
                {
                    continue;
                }

                // Undo depth, dangling-copper ids and other DRC error ids are all recorded before
                // the net is finished, so the checks after it only consider what this net changed.
                var undoSnapshot = history.UndoStackDepth;
                var beforeDangling = DanglingCopperIds(board);
                var beforeOtherErrors = NonConnectivityErrorIds(board);
                try
                {
                    finishNet(
                        board,
                        history,
                        net,
                        trackWidth,
                        escapeViaDiameterNm,
                        escapeViaDrillNm,
                        finishDeadlineUtc,
                        cancellationToken);

                    var afterEdges = CountRatsnestEdges(board, net);
                    var afterDangling = DanglingCopperIds(board);
                    afterDangling.ExceptWith(beforeDangling);
                    var afterOtherErrors = NonConnectivityErrorIds(board);
                    afterOtherErrors.ExceptWith(beforeOtherErrors);
                    // Accepted only if the net's edge count dropped, no new dangling track or via
                    // appeared, no new non-connectivity error appeared, and the board still
                    // normalizes to no changes. If the edges go from 5 to 2 and all checks pass,
                    // finished grows by 3.
                    if (afterEdges < beforeEdges
                        && afterDangling.Count == 0
                        && afterOtherErrors.Count == 0
                        && IsNormalizationStable(board))
                    {
                        finished += beforeEdges - afterEdges;
                        history.CoalesceSince(undoSnapshot, $"Finish net {net} after normalization");
                    }
                    else
                    {
                        // Rejected work is undone and then trimmed, so the undone entries do not
                        // remain for a later redo.
                        history.UndoToDepth(undoSnapshot);
                        history.TrimUndoToDepth(undoSnapshot);
                    }
                }
                catch
                {
                    // The history is restored before the exception is rethrown, so a failed net
                    // leaves no partial copper or history entries.
                    history.UndoToDepth(undoSnapshot);
                    history.TrimUndoToDepth(undoSnapshot);
                    throw;
                }
            }
        }

        ZoneFiller.FillAllZones(board);
        return finished;
    }

    /// <summary>
    /// Rebuilds connectivity for the whole board and counts only the ratsnest lines of one net.
    /// </summary>
    private static int CountRatsnestEdges(Board board, int netCode)
        => ConnectivityBuilder.Build(board).RatsnestLines.Count(line => line.NetCode == netCode);

    private static HashSet<string> DanglingCopperIds(Board board)
    {
        // Zones are not refilled before the check, so the dangling rules see the board exactly as
        // the finisher left it.
        var settings = new DrcSettings { RefillZonesBeforeCheck = false };
        return new DanglingTrackRule().Check(board, settings)
            .Concat(new DanglingViaRule().Check(board, settings))
            .Select(violation => violation.ViolationId)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Ids of excluded-free Error violations from all default rules except "unconnected_items".
    /// Airwire changes are measured separately by CountRatsnestEdges, so they must not count as new
    /// errors here.
    /// </summary>
    private static HashSet<string> NonConnectivityErrorIds(Board board)
    {
        var violations = DrcEngine.CreateDefault()
            .Run(board, new DrcSettings { RefillZonesBeforeCheck = false, ApplyErrorLimits = false })
            .Violations;
        return violations
            .Where(violation => violation.Severity == DrcSeverity.Error
                                && !violation.IsExcluded
                                && !string.Equals(violation.RuleId, "unconnected_items", StringComparison.Ordinal))
            .Select(violation => violation.ViolationId)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Stable means a serialized-and-reparsed copy of the board needs no further normalization, so
    /// the accepted copper is already in normalized form when it is read back from the file format.
    /// </summary>
    private static bool IsNormalizationStable(Board board)
    {
        var reparsed = KicadPcbParser.Parse(KicadPcbSerializer.Serialize(board));
        return SynthesizedTrackNormalizer.Normalize(reparsed) == 0;
    }

    // Relief: a fresh validated production plan without the strategy's adjustments; the
    // strategy's promoted nets stay hard when requested.
    internal static AutorouteSettings BuildReliefSettings(
        DesignIntent designIntent,
        AppliedRoutingStrategy routingStrategy,
        bool keepPromotion)
    {
        var relief = AutorouteSettings.CreateValidatedProduction(designIntent);
        // When promotion is kept but the strategy promoted no nets, HardNetNames is left at the
        // production default.
        if (keepPromotion && routingStrategy.PromotedNetNames.Count > 0)
        {
            relief.HardNetNames = routingStrategy.PromotedNetNames;
        }

        return relief;
    }

    // Failed-net census built from this router's own outcome: the unclosed edges' net names
    // first, then the net names of the router's "Net X: reason" failures, each source in
    // ordinal order, de-duplicated case-sensitively.
    internal static List<string> CollectFailedNetNames(
        AutorouteExecutionResult routed,
        IReadOnlyList<string> unclosedCensus)
    {
        // One set covers both sources, so a name found in the census is not added again from the
        // failures. Comparison is ordinal, so "GND" and "gnd" are kept as separate names.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var names = new List<string>();
        foreach (var entry in unclosedCensus.OrderBy(s => s, StringComparer.Ordinal))
        {
            // Takes the text before the first " (". For example, "VCC (2 edges)" becomes "VCC". An
            // entry that starts with " (" or has no such marker is used whole.
            var end = entry.IndexOf(" (", StringComparison.Ordinal);
            var name = end > 0 ? entry[..end] : entry;
            if (name.Length > 0 && seen.Add(name))
            {
                names.Add(name);
            }
        }

        foreach (var failure in routed.Failures.OrderBy(s => s, StringComparer.Ordinal))
        {
            // Takes the text before the first ": ". For example, "SDA: blocked" becomes "SDA".
            // Empty results are skipped.
            var separator = failure.IndexOf(": ", StringComparison.Ordinal);
            var name = separator > 0 ? failure[..separator] : failure;
            if (name.Length > 0 && seen.Add(name))
            {
                names.Add(name);
            }
        }

        return names;
    }

    // Escalation: the validated production plan at 2x time, hard-forcing exactly the
    // unresolved nets so the pass spends its budget where a miss was measured.
    internal static AutorouteSettings BuildEscalationSettings(
        DesignIntent designIntent,
        IReadOnlyList<string> failedNetNames,
        int? baseTimeBudgetSeconds)
    {
        var escalated = AutorouteSettings.CreateValidatedProduction(designIntent);
        // An empty list leaves the production hard-net default in place instead of setting an
        // empty list.
        if (failedNetNames.Count > 0)
        {
            escalated.HardNetNames = failedNetNames;
        }

        // Same doubling rule as the inline escalation: twice the given base, or 240 seconds when
        // the base is null.
        escalated.TimeBudgetSeconds = 2 * (baseTimeBudgetSeconds ?? 120);
        return escalated;
    }

    private static Task<AutorouteExecutionResult> ExecuteProductionPassAsync(
        Board board,
        EditHistory history,
        AutorouteSettings settings,
        CancellationToken cancellationToken)
    {
        // Builds a plan from the board as it stands now, so each pass plans around the copper left
        // by earlier passes and resets.
        var plan = AutorouterOrchestrator.BuildPlan(board, settings);
        // Progress reports are discarded; the caller only sees the final result.
        var noProgress = new Progress<AutorouteProgress>(static _ => { });
        return AutorouterOrchestrator.ExecuteAsync(
            board,
            history,
            plan,
            settings,
            progress: noProgress,
            cancellationToken: cancellationToken);
    }
}
