using System.Text.Json;

namespace TorlaVo.AI.Benchmark;

/// <summary>
/// One entry of a loop-eval sweep: the mean overall score before and after the loop, its rounds
/// and how many were kept, the counterfactual labels, the model calls and parse failures, the
/// agenda items and how many were valid, and the tokens spent. A skipped entry failed to
/// generate and carries why.
/// </summary>
public sealed record LoopEvalEntryReport(
    string Id,
    bool Skipped,
    string? SkipReason,
    double BeforeOverall,
    double AfterOverall,
    double Delta,
    string StopReason,
    int Rounds,
    int SurvivedRounds,
    double SurvivalRate,
    int CounterfactualMeasurements,
    int CounterfactualBeneficial,
    double CounterfactualBeneficialRate,
    int Calls,
    int ParseFailures,
    double ParseFailureRate,
    int AgendaItemsTotal,
    int AgendaItemsValid,
    double AgendaValidityRate,
    long TokensSpent,
    long PerEntryBudget)
{
    public bool Failed => Skipped;
    public string? FailureReason => SkipReason;
    public double BeforeMean => BeforeOverall;
    public double AfterMean => AfterOverall;
    public double Lift => Delta;
    public int KeptRounds => SurvivedRounds;
    public int PositiveItems => CounterfactualBeneficial;
    public int LabeledItems => CounterfactualMeasurements;
    public int ValidAgendaItems => AgendaItemsValid;
    public int AgendaItems => AgendaItemsTotal;
}

/// <summary>
/// A loop-eval sweep: its entries in run order and the aggregate over the entries that did not
/// fail — rates pooled over their rounds, labels, calls and agenda items, and the mean lift.
/// </summary>
public sealed record LoopEvalReport(
    string RouteLabel,
    string RunId,
    string GeneratedUtc,
    long TokenBudget,
    IReadOnlyList<LoopEvalEntryReport> Entries,
    int EntryCount,
    int SucceededCount,
    int FailedCount,
    IReadOnlyList<string> FailedEntryIds,
    double KeptRate,
    double MeanLift,
    double ItemPositiveRate,
    double ParseFailureRate,
    double ProposalValidityRate,
    long TokensSpent)
{
    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Aggregates the entries. With nothing to pool, the kept and validity rates are 1.0 and the
    /// other rates 0.0, as for a single entry without rounds; tokens count every entry.
    /// </summary>
    public static LoopEvalReport FromEntries(
        string routeLabel, string runId, string generatedUtc, long tokenBudget, IReadOnlyList<LoopEvalEntryReport> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        List<LoopEvalEntryReport> ok = [.. entries.Where(e => !e.Failed)];
        int rounds = ok.Sum(e => e.Rounds);
        int labeled = ok.Sum(e => e.LabeledItems);
        int calls = ok.Sum(e => e.Calls);
        int agenda = ok.Sum(e => e.AgendaItems);
        return new LoopEvalReport(
            routeLabel,
            runId,
            generatedUtc,
            tokenBudget,
            entries,
            entries.Count,
            ok.Count,
            entries.Count - ok.Count,
            [.. entries.Where(e => e.Failed).Select(e => e.Id)],
            rounds > 0 ? (double)ok.Sum(e => e.KeptRounds) / rounds : 1.0,
            ok.Count > 0 ? ok.Average(e => e.Lift) : 0.0,
            labeled > 0 ? (double)ok.Sum(e => e.PositiveItems) / labeled : 0.0,
            calls > 0 ? (double)ok.Sum(e => e.ParseFailures) / calls : 0.0,
            agenda > 0 ? (double)ok.Sum(e => e.ValidAgendaItems) / agenda : 1.0,
            entries.Sum(e => e.TokensSpent));
    }

    public string ToJson() => JsonSerializer.Serialize(this, s_json);
}

/// <summary>One gate criterion: the candidate's value, the baseline threshold, how they compare (<c>&gt;=</c> or <c>&lt;=</c>) and whether it held.</summary>
public sealed record LoopEvalCriterion(string Name, double Candidate, double Threshold, string Comparison, bool Passed);

/// <summary>The gate verdict: the three criteria and whether all held.</summary>
public sealed record LoopEvalGateResult(LoopEvalCriterion KeptRate, LoopEvalCriterion MeanLift, LoopEvalCriterion ParseFailureRate)
{
    public bool Passed => KeptRate.Passed && MeanLift.Passed && ParseFailureRate.Passed;
}

/// <summary>
/// Scores a sweep against the committed baseline: the kept-round rate and the mean lift may not
/// fall below the baseline's, and the parse-failure rate may not rise above it.
/// </summary>
public static class LoopEvalGate
{
    public static LoopEvalGateResult Evaluate(LoopEvalReport report, LoopEvalBaseline baseline)
    {
        ArgumentNullException.ThrowIfNull(report);
        ArgumentNullException.ThrowIfNull(baseline);
        return new LoopEvalGateResult(
            new LoopEvalCriterion("kept-round rate", report.KeptRate, baseline.KeptRate, ">=", report.KeptRate >= baseline.KeptRate),
            new LoopEvalCriterion("mean lift", report.MeanLift, baseline.MeanLift, ">=", report.MeanLift >= baseline.MeanLift),
            new LoopEvalCriterion("parse-failure rate", report.ParseFailureRate, baseline.ParseFailureRate, "<=",
                report.ParseFailureRate <= baseline.ParseFailureRate));
    }
}
