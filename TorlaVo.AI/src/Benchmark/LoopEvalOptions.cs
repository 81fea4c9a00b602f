using TorlaVo.AI.Telemetry;

namespace TorlaVo.AI.Benchmark;

/// <summary>One loop-eval sweep: where its reports go, the route and run it is labelled with, which corpus entries, rounds and budget.</summary>
public sealed class LoopEvalOptions
{
    /// <summary>Directory of the per-entry artifacts and <c>loop-eval-report.json</c>.</summary>
    public required string OutputDirectory { get; init; }

    /// <summary>The candidate reviewer route the sweep is labelled with.</summary>
    public string RouteLabel { get; init; } = string.Empty;

    /// <summary>Entry ids to run, each loaded strictly; null runs the whole corpus.</summary>
    public IReadOnlyList<string>? Entries { get; init; }

    /// <summary>The corpus root; null uses <see cref="RoundTripCorpus.DefaultRoot"/>.</summary>
    public string? CorpusRoot { get; init; }

    /// <summary>Where the designs are generated; null uses <c>work</c> under the output directory.</summary>
    public string? WorkRoot { get; init; }

    /// <summary>Loop rounds per entry.</summary>
    public int Rounds { get; init; } = 1;

    /// <summary>Whole-sweep token budget, split evenly per entry.</summary>
    public long Budget { get; init; }

    /// <summary>The run id labelling transcripts and the report.</summary>
    public string RunId { get; init; } = string.Empty;

    /// <summary>A ledger every call is also booked to (the cost report's source); null when none.</summary>
    public TokenLedger? SharedLedger { get; init; }
}
