using System.Security.Cryptography;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Erc;
using TorlaVo.AI.Acceptance.Schematic;
using TorlaVo.AI.Vision;

namespace TorlaVo.AI.Acceptance.Review;

/// <summary>
/// The <c>review</c> tier as an acceptance gate: a judge scores the rasterised schematic, and
/// the score is compared against the configured threshold. When the judge, the render or the
/// budget can't serve it, the gate passes with a deterministic-only fallback diagnostic, so a
/// result is always produced.
/// </summary>
public sealed class LlmReviewGate : IAcceptanceGate<SchematicAcceptanceSubject>
{
    private readonly ISchematicReviewJudge _judge;
    private readonly ISchematicRasterizer _rasterizer;
    private readonly IRenderCache _cache;
    private readonly ILlmBudget _budget;
    private readonly double _scoreThreshold;
    private readonly bool _enabled;
    private readonly VisionTier _tier;

    public LlmReviewGate(
        ISchematicReviewJudge judge,
        ISchematicRasterizer rasterizer,
        IRenderCache cache,
        ILlmBudget budget,
        double scoreThreshold = 80.0,
        bool enabled = true,
        VisionTier tier = VisionTier.Architecture)
    {
        _judge = judge;
        _rasterizer = rasterizer;
        _cache = cache;
        _budget = budget;
        _scoreThreshold = scoreThreshold;
        _enabled = enabled;
        _tier = tier;
    }

    public string GateId => "llm-review";
    public string GateVersion => "v1";
    public GateCostTier Cost => GateCostTier.Metered;

    public async Task<GateResult> EvaluateAsync(SchematicAcceptanceSubject subject, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(subject);

        // kill switch reached via constructor: a disabled judge is no judge at all.
        if (!_enabled || _judge is null || !_judge.IsAvailable)
            return Fallback("judge unavailable");

        // Both are assigned on every path that reaches the judge call; a render failure returns
        // before either is read.
        byte[] png;
        string contentHash;
        try
        {
            // The null second argument is passed as-is; any exception from rendering, including
            // cancellation, becomes a passing fallback rather than propagating.
            png = _rasterizer.RenderPng(subject.Schematic, null);
        }
        catch (Exception ex)
        {
            return Fallback($"render failed: {ex.Message}");
        }

        // The hash is the SHA-256 of the PNG bytes as lowercase hex, so two schematics rendering
        // to identical bytes share one cache entry and one judgment.
        contentHash = RenderHash(png);

        // identical renders must not re-spend the budget; the cache hit-check precedes the
        // reservation — the budget is spent only on an actual call.
        if (TryGetCached(contentHash, out var cached))
            return Score(cached!);

        // the seed: the deterministic phase's violated rule ids, deduplicated.
        var seedRuleIds = SeedRuleIds(subject);
        // Reservation comes after the seed computation and cache check, so a cache hit or render
        // failure never consumes budget; once reserved, a judge throw or disabled judgment still
        // leaves it spent.
        if (!_budget.TryReserve())
            return Fallback("budget exhausted");

        SchematicReviewJudgment judgment;
        try
        {
            judgment = await _judge.ReviewAsync(
                new SchematicReviewRequest(png, contentHash, seedRuleIds, ReviewMode.Seeded, _tier),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it, instead of being turned into a
            // passing fallback like other judge errors.
            throw;
        }
        catch (Exception ex)
        {
            // the judge ran and failed — a diagnostic, not a gate failure.
            return Fallback($"judge threw: {ex.Message}");
        }

        // A disabled judgment is neither cached nor scored, so the next evaluation of the same
        // render asks the judge again.
        if (!judgment.Enabled)
            return Fallback(judgment.DisabledReason ?? "judge disabled");

        // only enabled judge responses are cached.
        PutCached(contentHash, judgment);
        return Score(judgment);
    }

    // fail-soft cache access — a cache fault must not become a gate failure.
    private bool TryGetCached(string renderHash, out SchematicReviewJudgment? judgment)
    {
        try { return _cache.TryGet(renderHash, out judgment); }
        catch (Exception) { judgment = null; return false; }
    }

    private void PutCached(string renderHash, SchematicReviewJudgment judgment)
    {
        try { _cache.Put(renderHash, judgment); }
        catch (Exception) { /* a cache write fault is ignored */ }
    }

    /// <summary>
    /// Excluded violations are dropped and ids are compared ordinally, so ids differing only in
    /// case stay distinct; an empty list is still sent.
    /// </summary>
    private static List<string> SeedRuleIds(SchematicAcceptanceSubject subject)
    {
        // the default single sheet id — the gate sees one Schematic, not a set.
        var violations = SchematicQualityEngine.CreateDefault()
            .Run(subject.Schematic, new QualitySettings { Profile = QualityProfile.Generated },
                subject.Annotations, netGraph: null, sheetName: "root").Violations;
        return violations
            .Where(v => !v.IsExcluded)
            .Select(v => v.RuleId)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    private static string RenderHash(byte[] png) =>
        Convert.ToHexStringLower(SHA256.HashData(png));

    private GateResult Score(SchematicReviewJudgment judgment)
    {
        // the threshold is a parameter; the judge's overall score is compared against it.
        bool passed = judgment.Overall >= _scoreThreshold;
        var parts = new List<string>();
        parts.AddRange(judgment.Issues.Select(i => $"{i.PrincipleId} ({i.Severity}): {i.Suggestion}"));
        if (judgment.RetrievedExemplars.Count > 0)
            parts.Add("exemplars: " + string.Join(", ", judgment.RetrievedExemplars));
        return new GateResult(GateId, GateVersion, passed, judgment.Overall, _scoreThreshold, parts,
            GateExecution.Ran);
    }

    /// <summary>
    /// Fallback always passes with a null score, so callers must check the execution status to tell
    /// a skip from a real pass.
    /// </summary>
    private GateResult Fallback(string reason) => new(
        GateId, GateVersion, true, null, _scoreThreshold,
        new[] { "deterministic-only fallback: " + reason },
        GateExecution.SkippedDeterministicFallback);
}
