using System.Security.Cryptography;
using TorlaVo.AI.Acceptance.Review;
using TorlaVo.AI.Vision;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// The round-snapshot diagnostic seam: the <c>round_&lt;k&gt;.png</c> path stamp the ratchet sets each round.
/// It carries no behaviour.
/// </summary>
public static class RenderRatchetDiagnostics
{
    /// <summary>The current round's snapshot PNG; null/empty outside a run.</summary>
    /// <remarks>
    /// AsyncLocal: per-async-flow isolation keeps each round's stamp to its own flow, so a concurrent
    /// flow cannot overwrite it.
    /// </remarks>
    public static string? RoundSnapshotPath
    {
        get => s_roundSnapshotPath.Value;
        set => s_roundSnapshotPath.Value = value;
    }

    /// <summary>
    /// Each async flow sees its own value; a value set inside an awaited call flows down to callees
    /// but not back to the caller.
    /// </summary>
    private static readonly AsyncLocal<string?> s_roundSnapshotPath = new();
}

/// <summary>
/// The default <see cref="IRenderFitnessCritic"/>: the deterministic schematic-quality overall score.
///
/// <para>
/// <b>Deterministic and offline.</b> It never calls the LLM and never consumes the LLM budget.
/// </para>
/// </summary>
public sealed class DeterministicRenderFitnessCritic : IRenderFitnessCritic
{
    /// <inheritdoc/>
    public double Score(SchematicQualityScore schematicScore)
    {
        ArgumentNullException.ThrowIfNull(schematicScore);
        return schematicScore.Overall;
    }
}

/// <summary>
/// The ratchet's render-fitness stage: rasterise the accepted variant once per ratchet round and
/// take the <b>unweighted</b> median of a small number of Architecture renders.
///
/// <para>
/// <b>Acceptance and ranking are separate:</b> ERC errors regressing past the best-seen count OR
/// the page area growing are the reasons a round is parked; the render score is the ranking value.
/// </para>
/// </summary>
public sealed class RenderRatchetStage : IRenderRatchetStage
{
    /// <summary>The default Architecture render count (unweighted median). An odd count elects a true median.</summary>
    public const int DefaultSampleCount = 3;

    private readonly ISchematicRasterizer _rasterizer;
    private readonly IRenderCache _cache;
    private readonly ILlmBudget _budget;
    private readonly ISchematicReviewJudge? _judge;
    private readonly IRenderFitnessCritic _critic;
    private readonly int _sampleCount;

    /// <param name="rasterizer">Renders the accepted variant.</param>
    /// <param name="cache"><see cref="IRenderCache"/> — keyed by render hash so a variant revisited at no
    /// change pays zero calls.</param>
    /// <param name="budget"><see cref="ILlmBudget"/> — reserved from once per sample.</param>
    /// <param name="judge">The schematic judge; null or unavailable ⇒ the critic's score is used and
    /// <see cref="RenderRatchetRoundResult.Assessed"/> is false.</param>
    /// <param name="critic">The <see cref="IRenderFitnessCritic"/> used when no judged score is available. Null ⇒ the
    /// deterministic critic.</param>
    /// <param name="sampleCount">Architecture renders the unweighted median spans.</param>
    public RenderRatchetStage(
        ISchematicRasterizer rasterizer,
        IRenderCache cache,
        ILlmBudget budget,
        ISchematicReviewJudge? judge = null,
        IRenderFitnessCritic? critic = null,
        int sampleCount = DefaultSampleCount)
    {
        _rasterizer = rasterizer ?? throw new ArgumentNullException(nameof(rasterizer));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _budget = budget ?? throw new ArgumentNullException(nameof(budget));
        _judge = judge;
        _critic = critic ?? new DeterministicRenderFitnessCritic();
        // At least one sample is required so the sampling loop can reach the judge.
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleCount, 1);
        _sampleCount = sampleCount;
    }

    /// <inheritdoc/>
    public async Task<RenderRatchetRoundResult?> EvaluateAsync(
        Schematic schematic,
        SchematicQualityScore schematicScore,
        ErcResult? erc,
        int bestErcErrors,
        long bestPageAreaMm2,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(schematicScore);

        var reasons = new List<string>();

        // --- Acceptance: ERC + page area on the accepted variant.
        int ercErrors = erc?.ErrorCount ?? 0;
        // Equal to the best-seen count still passes; only a strict increase parks the round. A
        // missing ERC result counts as zero errors.
        if (ercErrors > bestErcErrors)
            reasons.Add($"ERC errors regressed: {ercErrors} > best-seen {bestErcErrors}");

        long pageAreaMm2 = MeasurePageAreaMm2(schematic);
        // As with ERC, an unchanged page area is accepted; only growth parks the round.
        if (pageAreaMm2 > bestPageAreaMm2)
            reasons.Add($"page grew to {pageAreaMm2} mm^2 (best-seen {bestPageAreaMm2} mm^2)");

        // --- Ranking: the render-fitness term via the unweighted Architecture median.
        var (ranking, assessed) = await ScoreAsync(schematic, schematicScore, ct).ConfigureAwait(false);

        // Accepted exactly when no reason was recorded; the ranking score is returned either way,
        // so a parked round is still scored.
        return new RenderRatchetRoundResult(ranking, assessed, reasons.Count == 0, reasons, ercErrors, pageAreaMm2);
    }

    /// <summary>Page area in mm^2 — the footprint that must not grow.</summary>
    public static long MeasurePageAreaMm2(Schematic schematic)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        // Area comes from the paper size and orientation alone, not from where symbols sit; e.g.
        // 297 by 210 gives 62370 mm^2.
        var (width, height) = SchematicGeometry.PaperSizeMm(schematic.Paper, schematic.IsPortraitPaper);
        return width * height;
    }

    /// <summary>Unweighted median of sampled judgments; reuse cached by render hash or sample up to
    /// <see cref="_sampleCount"/> within the shared budget.</summary>
    private async Task<(double Score, bool Assessed)> ScoreAsync(Schematic schematic, SchematicQualityScore schematicScore, CancellationToken ct)
    {
        // No judge, or one that is not available, is NOT an assessed judgment: the critic's score is used.
        if (_judge is null || !_judge.IsAvailable)
            return (_critic.Score(schematicScore), false);

        // Identical bytes give identical scores: hash those bytes.
        byte[] png;
        try
        {
            // Any render failure falls back to the critic rather than failing the round; this
            // happens before any budget is reserved.
            png = _rasterizer.RenderPng(schematic);
        }
        catch (Exception)
        {
            return (_critic.Score(schematicScore), false);
        }

        var renderHash = RenderHash(png);

        // A cache hit is counted as assessed and reserves no budget, so revisiting an unchanged
        // render costs zero review calls.
        if (TryGetCached(renderHash, out var cached))
            return (cached!.Overall, true);

        // Excluded violations are not passed to the judge, and each rule id is sent once.
        var seedDefects = schematicScore.Violations
            .Where(v => !v.IsExcluded)
            .Select(v => v.RuleId)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        var samples = new List<SchematicReviewJudgment>(_sampleCount);
        for (var i = 0; i < _sampleCount; i++)
        {
            // Budget is reserved before each call, so a failed or disabled review still uses its
            // reservation; an exhausted budget stops sampling early and the median then spans
            // fewer samples.
            if (!_budget.TryReserve())
                break;
            SchematicReviewJudgment judgment;
            try
            {
                // Seeded + Architecture: this runs up to the sample count per ratchet round under one budget.
                judgment = await _judge.ReviewAsync(
                    new SchematicReviewRequest(png, renderHash, seedDefects, ReviewMode.Seeded, VisionTier.Architecture), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                continue;
            }

            // Disabled judgments are not counted, so they never pull the median.
            if (judgment.Enabled)
                samples.Add(judgment);
        }

        // Nothing usable was sampled: fall back to the critic and cache nothing, so a later round
        // with budget left can still judge this render.
        if (samples.Count == 0)
            return (_critic.Score(schematicScore), false);

        var aggregate = Aggregate(samples);
        // Only an aggregate of at least one enabled judgment is cached, keyed by the render hash.
        PutCached(renderHash, aggregate);
        return (aggregate.Overall, true);
    }

    /// <summary>Unweighted median aggregation of judgments sampled over the same render.</summary>
    private static SchematicReviewJudgment Aggregate(IReadOnlyList<SchematicReviewJudgment> samples)
    {
        var dimensionIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sample in samples)
            dimensionIds.UnionWith(sample.Dimensions.Keys);

        var dimensions = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var id in dimensionIds)
        {
            // A dimension's median is taken only over samples that report it; e.g. scores 6 and 8
            // from two of three samples give the median of those two alone.
            var values = samples.Where(s => s.Dimensions.ContainsKey(id)).Select(s => s.Dimensions[id]).ToList();
            if (values.Count > 0)
                dimensions[id] = BoardRenderReviewAggregation.SortedMedian(values);
        }

        var overall = BoardRenderReviewAggregation.SortedMedian(samples.Select(s => s.Overall).ToList());

        // Issues are concatenated without deduplication, so one issue seen by three samples
        // appears three times; exemplars are deduplicated by ordinal string.
        var issues = samples.SelectMany(s => s.Issues).ToList();
        var exemplars = samples.SelectMany(s => s.RetrievedExemplars).Distinct(StringComparer.Ordinal).ToList();

        return new SchematicReviewJudgment(overall, dimensions, issues, exemplars, Available: true);
    }

    private bool TryGetCached(string renderHash, out SchematicReviewJudgment? judgment)
    {
        try
        {
            // Cache faults are treated as a miss so caching never fails a round.
            return _cache.TryGet(renderHash, out judgment);
        }
        catch (Exception)
        {
            judgment = null;
            return false;
        }
    }

    private void PutCached(string renderHash, SchematicReviewJudgment judgment)
    {
        try
        {
            // A failed write is ignored; the round's score is still returned, and the next visit
            // simply samples again.
            _cache.Put(renderHash, judgment);
        }
        catch (Exception)
        {
        }
    }

    private static string RenderHash(byte[] png) => Convert.ToHexStringLower(SHA256.HashData(png));
}
