using System.Text.Json;

namespace TorlaVo.AI.Benchmark;

/// <summary>
/// The committed loop-eval baseline file — scored against the <b>reviewer route</b>, so the
/// scoreboard's per-pair baselines (pinned to the planner route) cannot express it. Lives at
/// the corpus root as <c>loop-eval-baselines.json</c>, exactly the
/// <c>baselines/loop-eval-baselines.json</c> location spec §5.3/§5.5 already names; the file
/// is first written by the live baseline run, after which
/// <c>sch loop-eval --gate</c> keeps a model, prompt or config change honest.
/// </summary>
public static class LoopEvalBaselines
{
    /// <summary>The file name, next to the corpus (loop-eval is cross-framework — one file).</summary>
    public const string FileName = "loop-eval-baselines.json";

    /// <summary>Full path of the file under a corpus root.</summary>
    public static string PathFor(string corpusRoot) => Path.Combine(corpusRoot, FileName);

    /// <summary>Loads the baseline file; throws if it does not exist or does not parse.</summary>
    public static LoopEvalBaseline Load(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!File.Exists(path)) throw new FileNotFoundException(
            $"Loop-eval baseline file not found: {path}. The committed baseline is first written by the T15 live "
                + "baseline run; run 'sch loop-eval' without --gate until it exists.", path);
        // Missing numeric properties stay 0.0, because they are non-nullable doubles in the
        // record. Only a literal JSON null at the root throws here.
        BaselineFile file = JsonSerializer.Deserialize<BaselineFile>(File.ReadAllText(path), s_json)
            ?? throw new JsonException($"Loop-eval baseline file '{path}' deserialized to null.");
        // A missing run id or date becomes "", so callers rendering the baseline never see null.
        return new LoopEvalBaseline(file.KeptRate, file.MeanLift, file.ParseFailureRate, file.RunId ?? "", file.DateUtc ?? "");
    }

    /// <summary>Loads the baseline file, or <c>null</c> when it does not exist yet.</summary>
    public static LoopEvalBaseline? TryLoad(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A file that exists but is malformed still throws from Load. Only a missing file gives
        // null.
        return File.Exists(path) ? Load(path) : null;
    }

    /// <summary>
    /// Matching is case-insensitive and uses camelCase, so both "keptRate" and "KeptRate" keys
    /// bind.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private sealed record BaselineFile(
        double KeptRate,
        double MeanLift,
        double ParseFailureRate,
        string? RunId,
        string? DateUtc);
}
