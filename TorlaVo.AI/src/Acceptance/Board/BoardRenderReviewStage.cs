using TorlaVo.AI.Acceptance.Review;
using TorlaVo.AI.Configuration;
using TorlaVo.AI.Vision;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Model;
using Serilog;

namespace TorlaVo.AI.Acceptance.Board;

/// <summary>
/// Deterministic multi-view board rendering plus a render-review by a vision judge whose model is
/// taken from the configured judge route.
///
/// <para>Every code path either records a <see cref="BoardGateReport.RenderReviewSection"/> or
/// degrades to "not recorded". The stage only runs when <c>EnableBoardRenderReview</c> is set.</para>
///
/// <para>Median-of-2: two runs that both parse usably are combined into one recorded result; if
/// either run fails, nothing is recorded.</para>
/// </summary>
public sealed class BoardRenderReviewStage
{
    /// <summary>Process-wide shadow stage, or null to disable.</summary>
    public static BoardRenderReviewStage? Production { get; set; }

    private static readonly ILogger s_log = Log.ForContext<BoardRenderReviewStage>();

    /// <summary>
    /// Default wall-clock budget for the whole render step. Multi-view rendering can stall on a
    /// huge polygon-pour board; past this budget the run is skipped (the render task is detached
    /// and left to finish or die with its worker thread), so a hung render can never wedge
    /// harness completion. Known limitation: a render that never finishes keeps one detached
    /// worker thread alive until the process exits.
    /// </summary>
    public static readonly TimeSpan DefaultRenderTimeout = TimeSpan.FromSeconds(60);

    private readonly IBoardMultiViewRenderer _renderer;
    private readonly IVisionCompletion _completion;
    private readonly Func<AiProviderSettings> _settings;
    private readonly ILlmBudget _budget;
    private readonly TimeSpan _renderTimeout;

    public BoardRenderReviewStage(
        IBoardMultiViewRenderer renderer,
        IVisionCompletion completion,
        Func<AiProviderSettings> settings,
        ILlmBudget budget,
        TimeSpan? renderTimeout = null)
    {
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        _completion = completion ?? throw new ArgumentNullException(nameof(completion));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _budget = budget ?? throw new ArgumentNullException(nameof(budget));
        _renderTimeout = renderTimeout ?? DefaultRenderTimeout;
    }

    /// <summary>Fail-open static entry seam for embedding callers.</summary>
    public static async Task TryReviewShadowAsync(
        BoardGateReport report,
        Core.Model.Board board,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(board);

        // Read the static once so a concurrent reset of Production to null cannot race between the
        // null check and the call.
        var stage = Production;
        if (stage is null)
        {
            return;
        }

        try
        {
            await stage.ReviewAsync(report, board, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            s_log.Warning(ex, "Shadow board render review failed; the gate report is unaffected.");
        }
    }

    /// <summary>Attach the board's render review to <paramref name="report"/>; true iff recorded.</summary>
    public async Task<bool> ReviewAsync(
        BoardGateReport report,
        Core.Model.Board board,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(board);

        // Settings are read on each call rather than captured at construction, so a change to the
        // enable flag, key or judge route applies to the next review.
        var settings = _settings();
        if (!settings.EnableBoardRenderReview)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(settings.ResolveApiKey()))
        {
            s_log.Information("Shadow board render review skipped: no AI API key configured.");
            return false;
        }

        // Content-hash cache: same board content and rubric.
        if (TryCarryForwardCached(report))
        {
            return true;
        }

        // Cost: reserve the review budget before the first run.
        if (!_budget.TryReserve())
        {
            s_log.Information("Shadow board render review skipped: the review budget is exhausted.");
            return false;
        }

        // Deterministic render OFF the gate thread, hard-bounded by _renderTimeout — a hung render
        // skips the stage instead of stalling it. The render task is detached: if it overruns,
        // the worker thread finishes or dies with the run on its own.
        IReadOnlyList<BoardRenderView> views;
        try
        {
            // The cancellation token only stops the task from starting; once RenderViews is
            // running it cannot be interrupted, which is why the timeout below abandons the task
            // instead of stopping it.
            var render = Task.Run(() => _renderer.RenderViews(board), cancellationToken);
            var finished = await Task.WhenAny(render, Task.Delay(_renderTimeout, cancellationToken))
                .ConfigureAwait(false);
            // The delay can also finish first because of cancellation; in that case rethrow the
            // cancellation rather than reporting it as a timeout.
            if (!ReferenceEquals(finished, render))
            {
                cancellationToken.ThrowIfCancellationRequested();
                s_log.Warning(
                    "Shadow board render review skipped: rendering exceeded {Seconds}s and was abandoned.",
                    _renderTimeout.TotalSeconds);
                return false;
            }

            // Awaiting the finished task rethrows any renderer exception, which the catch below
            // turns into a skip.
            views = await render.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            s_log.Warning(ex, "Shadow board render review skipped: rendering failed.");
            return false;
        }

        if (views is null || views.Count == 0)
        {
            s_log.Warning("Shadow board render review skipped: the renderer produced no views.");
            return false;
        }

        // Built after rendering succeeds so a skipped render costs nothing further; the anchor
        // reads several report sections, so they must already be filled in.
        var anchor = BuildAnchor(report);
        var (system, user) = BoardRenderReviewPrompt.Build(BoardReviewRubric.Default, views, anchor);
        var modelId = settings.JudgeRoute;
        // Every view is sent as PNG, in the renderer's order, with the same prompt for both runs
        // so the two samples are comparable.
        var images = views.Select(v => (v.Png, "image/png")).ToArray();

        var run1 = await TryRunJudgeAsync(system, user, images, modelId, "1", cancellationToken).ConfigureAwait(false);
        if (run1 is null)
        {
            return false;
        }

        // Median-of-2: BOTH runs must actually happen. No second budget reservation means no
        // admission of run 1 either — a single sample recording as a completed review would
        // silently lose the noise control.
        if (!_budget.TryReserve())
        {
            s_log.Warning(
                "Shadow board render review discarded: the budget cannot afford the second median-of-2 run (verdict condition 2) — a single sample is never published.");
            return false;
        }

        var run2 = await TryRunJudgeAsync(system, user, images, modelId, "2", cancellationToken).ConfigureAwait(false);
        if (run2 is null)
        {
            return false;
        }

        // Both runs are known to have parsed with Enabled set, which the aggregation relies on.
        var (scores, overallMedian, findings) = BoardRenderReviewAggregation.Median(run1, run2);

        // Assigned only after both runs succeed, so a failed or discarded cycle never leaves a
        // partial section on the report.
        report.RenderReview = BuildSection(scores, overallMedian, findings, views, modelId);
        s_log.Information(
            "Shadow board render review recorded: {DimensionCount} dimension score(s) (median of {RunCount} runs, overall {OverallMedian:F1}), {FindingCount} finding(s) for {Board}.",
            scores.Count, 2, overallMedian, findings.Count, Path.GetFileName(report.BoardPath));
        return true;
    }

    /// <summary>Uninterpreted structural anchors for the review prompt.</summary>
    private static BoardRenderAnchor BuildAnchor(BoardGateReport report)
    {
        return new BoardRenderAnchor(
            UnconnectedPads: report.Connectivity.UnconnectedCount,
            OurDrcErrors: report.OurDrc.ErrorCount,
            KicadCliErrorViolations: report.KicadCli.Ran ? report.KicadCli.TotalErrorViolations : 0,
            Dqa1Overall: report.Quality.Overall);
    }

    /// <summary>
    /// Single run through seam + parser; null on any failure (the cycle then records nothing) or
    /// when the parser itself reports the response unusable.
    /// </summary>
    private async Task<BoardRenderReviewJudgment?> TryRunJudgeAsync(
        string system,
        string user,
        IReadOnlyList<(byte[] Data, string MimeType)> images,
        string modelId,
        string runLabel,
        CancellationToken cancellationToken)
    {
        string responseText;
        try
        {
            responseText = await _completion
                .CompleteAsync(system, user, images, modelId, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            s_log.Warning(ex, "Shadow board render review run {RunLabel} failed: the judge call failed.", runLabel);
            return null;
        }

        var judgment = BoardRenderReviewPrompt.Parse(responseText, BoardReviewRubric.Default);
        if (!judgment.Enabled)
        {
            s_log.Warning(
                "Shadow board render review run {RunLabel} unusable: {Reason}.",
                runLabel, judgment.DisabledReason ?? "the response was unusable");
            return null;
        }

        return judgment;
    }

    /// <summary>
    /// Content-hash cache: a review already on the report, or a cached section for the same
    /// board content and rubric, is kept without spending a run.
    /// </summary>
    private static bool TryCarryForwardCached(BoardGateReport report)
    {
        // A review already attached is kept as is, even before the hash and rubric checks below.
        if (report.RenderReview is not null)
        {
            return true;
        }

        // A cached section may only be carried forward when its board hash and rubric match THIS
        // board's — a review recorded against different board content must never leak in.
        var cached = BoardGateReport.TryLoad(report.BoardPath);
        var cachedSection = cached?.RenderReview;
        if (cachedSection is not null
            && cachedSection.RunCount >= 2        // median-of-2 strictness survives the cache
            && string.Equals(cached!.BoardSha256, report.BoardSha256, StringComparison.Ordinal)
            && string.Equals(cachedSection.RubricVersion, "codex235-v1", StringComparison.Ordinal))
        {
            report.RenderReview = cachedSection;
            s_log.Information("Shadow board render review carried forward from the content-hash cache for {Board}.",
                Path.GetFileName(report.BoardPath));
            return true;
        }

        return false;
    }

    /// <summary>Record the agreed score columns + findings + the context that produced them.</summary>
    private static BoardGateReport.RenderReviewSection BuildSection(
        IReadOnlyDictionary<string, double> dimensionScores,
        double overallMedian,
        IReadOnlyList<BoardRenderFinding> findings,
        IReadOnlyList<BoardRenderView> views,
        string modelId)
    {
        var section = new BoardGateReport.RenderReviewSection
        {
            ReviewedAtUtc = DateTime.UtcNow,
            ModelId = modelId,
            RubricVersion = "codex235-v1",
            Views = views.Select(v => v.ViewId).ToList(),
            RunCount = 2,
            OverallMedian = overallMedian
        };

        // Ordinal key order makes the recorded score map identical for identical inputs, whatever
        // order the aggregation returned.
        foreach (var kv in dimensionScores.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            section.DimensionScores[kv.Key] = kv.Value;
        }

        foreach (var finding in findings)
        {
            section.Findings.Add(new BoardGateReport.RenderReviewFinding
            {
                Dimension = finding.Dimension,
                Severity = finding.Severity,
                View = finding.View,
                RefDes = finding.RefDes,
                Net = finding.Net,
                Location = finding.Location,
                Issue = finding.Issue,
                SuggestedRepair = finding.SuggestedRepair
            });
        }

        return section;
    }
}
