using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using TorlaVo.AI.Gateway;
using TorlaVo.AI.Quality.Orchestration;
using TorlaVo.AI.Telemetry;
using Serilog;

namespace TorlaVo.AI.Benchmark;

/// <summary>Runs the proposal-evaluation corpus end-to-end and aggregates the loop metrics.</summary>
public static class LoopEvalRunner
{
    private const string LedgerRoute = "loop-eval";
    private const string JsonRepairStage = "json-repair";

    // Headroom added to the caller's pre-call prompt estimate so the shared ledger can absorb a
    // JSON-repair retry (a second completion on top of the first attempt's spend) without the
    // outer CanSpend check latching the ledger as over-budget mid-round. Approximates one repair
    // round's worth of extra spend; sized generously relative to the compact proposal prompt so
    // it never forces a premature OverBudget step-down on its own.
    private const long BudgetEstimateHeadroom = 4096;

    private static readonly ILogger s_log = Log.Logger.ForContext(typeof(LoopEvalRunner));
    private static readonly JsonSerializerOptions s_transcriptJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Loads the corpus and evaluates every entry under one route/run-id labelling, writing
    /// per-entry artifacts plus an aggregate <c>loop-eval-report.json</c> into
    /// <see cref="LoopEvalOptions.OutputDirectory"/>. <paramref name="senderFactory"/> supplies
    /// the per-role inner completion callback (<c>"planner"</c>, <c>"specialist"</c>) the runner
    /// wraps with budget enforcement and transcript recording; supplying a scripted sender here is
    /// what keeps the runner itself provider-independent.
    /// </summary>
    public static async Task<LoopEvalReport> RunAsync(
        LoopEvalOptions opts,
        Func<string, Func<string, CancellationToken, Task<string>>> senderFactory,
        CancellationToken ct = default)
    {
        // Both public inputs are required; a null here fails before any entry is loaded or any
        // output directory is created.
        ArgumentNullException.ThrowIfNull(opts);
        ArgumentNullException.ThrowIfNull(senderFactory);

        // With an explicit Entries list, each id is loaded strictly, so a missing file or bad
        // spec.json throws out of RunAsync; only the full-corpus path skips incomplete fixtures.
        var root = opts.CorpusRoot ?? RoundTripCorpus.DefaultRoot;
        IReadOnlyList<CorpusEntry> entries = opts.Entries != null
            ? opts.Entries.Select(id => RoundTripCorpus.LoadEntry(root, id)).ToList()
            : RoundTripCorpus.Load(root);

        return await RunAsync(entries, opts, senderFactory, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Evaluates the given pre-loaded entries in order, so entry order is preserved in the
    /// aggregate report.
    /// </summary>
    internal static async Task<LoopEvalReport> RunAsync(
        IReadOnlyList<CorpusEntry> entries,
        LoopEvalOptions opts,
        Func<string, Func<string, CancellationToken, Task<string>>> senderFactory,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(opts);
        ArgumentNullException.ThrowIfNull(senderFactory);

        // Creating the output directory up front lets per-entry artifacts and the final report be
        // written without each writer checking for it.
        Directory.CreateDirectory(opts.OutputDirectory);
        var workRoot = opts.WorkRoot ?? Path.Combine(opts.OutputDirectory, "work");
        var benchmark = new BenchmarkRunner(workRoot);

        // Evenly split the batch-level cap so one expensive entry cannot starve the rest.
        var perEntryBudget = opts.Budget / Math.Max(1, entries.Count);

        // Results are appended in input order, one per entry, whether it succeeded or was dropped,
        // so the report always has entries.Count rows.
        var results = new List<LoopEvalEntryReport>(entries.Count);
        foreach (var entry in entries)
        {
            // Cancellation is checked between entries and is excluded from the catch below, so a
            // cancelled run throws instead of being recorded as dropped entries.
            ct.ThrowIfCancellationRequested();
            try
            {
                results.Add(await EvaluateEntryAsync(
                    benchmark, entry, opts, perEntryBudget, senderFactory, ct).ConfigureAwait(false));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A single entry's generation or artifact wiring failure must not discard the
                // other fixtures' results: record it as a dropped entry instead.
                s_log.Warning(ex, "Loop-eval entry '{Id}' failed to generate; recording it as a dropped entry.", entry.Id);
                // The dropped entry still carries the per-entry budget so the report shows the
                // allowance it was given.
                results.Add(FailedEntry(entry.Id, perEntryBudget, ex.Message));
            }
        }

        // The timestamp is formatted with the invariant culture so the report reads the same
        // whatever the host locale.
        var report = LoopEvalReport.FromEntries(
            opts.RouteLabel,
            opts.RunId,
            DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture),
            opts.Budget,
            results);
        // The report is written only after every entry has finished, so a cancelled or crashed run
        // leaves no aggregate file.
        await File.WriteAllTextAsync(
            Path.Combine(opts.OutputDirectory, "loop-eval-report.json"), report.ToJson(), ct).ConfigureAwait(false);
        return report;
    }

    private static async Task<LoopEvalEntryReport> EvaluateEntryAsync(
        BenchmarkRunner benchmark,
        CorpusEntry entry,
        LoopEvalOptions opts,
        long perEntry,
        Func<string, Func<string, CancellationToken, Task<string>>> senderFactory,
        CancellationToken ct)
    {
        var entryDir = Path.Combine(opts.OutputDirectory, entry.Id);
        var transcriptPath = Path.Combine(entryDir, "llm-calls.jsonl");
        // The session id joins run id and entry id, so transcripts from different runs of the same
        // fixture stay distinct.
        var sessionId = opts.RunId + "-" + entry.Id;

        // Each entry gets its own ledger sized to its share of the batch budget, so one entry's
        // spend cannot draw on another's.
        var entryLedger = new TokenLedger(perEntry, 0.2);
        var recorder = new LlmTranscriptRecorder(transcriptPath, sessionId);
        var options = new IterationOptions
        {
            MaxRounds = opts.Rounds,
            CounterfactualScoring = true,
            BudgetTokens = perEntry,
        };

        // Snapshotting the shared ledger before the run lets the entry's spend be taken as the
        // difference afterwards.
        var sharedBefore = opts.SharedLedger?.SpentTokens ?? 0;
        var (before, after, loop) = await benchmark.RunDesignWithLoopAsync(
            entry,
            (workflow, _, _) =>
            {
                // Both roles charge the same entry ledger, so planner and specialist calls draw
                // from one combined budget.
                var planner = new MasterPlanner(recorder.Wrap(Charging("planner", senderFactory("planner"), entryLedger)));
                var registry = new SpecialistRegistry(recorder.Wrap(Charging("specialist", senderFactory("specialist"), entryLedger)));
                var loopRunner = new QualityIterationLoop(planner, registry, new RepairActionExecutor(workflow), entryLedger, options);
                return (loopRunner, entryLedger);
            },
            ct).ConfigureAwait(false);

        // With a shared ledger, its before/after difference is used as this entry's spend;
        // otherwise the loop's own ledger total is used.
        var spent = opts.SharedLedger == null ? entryLedger.SpentTokens : opts.SharedLedger.SpentTokens - sharedBefore;
        // Parse metrics are read back from the transcript after the run, so they count exactly
        // what the recorder wrote.
        var (calls, parseFailures) = ReadParseMetrics(transcriptPath);

        return BuildEntryReport(entry.Id, before, after, loop, calls, parseFailures, spent, perEntry);
    }

    /// <summary>
    /// Wraps a raw role callback with a <see cref="TokenLedger"/> gate and record step: each call
    /// first projects <c>promptChars / 4</c> plus a fixed repair-retry headroom onto the
    /// <em>shared</em> entry ledger and throws <see cref="LlmBudgetExhaustedException"/> if that
    /// projection cannot be covered, then charges the estimated input/output tokens and the
    /// measured wall-clock duration back against that <em>same</em> ledger.
    /// </summary>
    private static Func<string, CancellationToken, Task<string>> Charging(
        string stage, Func<string, CancellationToken, Task<string>> inner, TokenLedger ledger)
        => async (prompt, ct) =>
        {
            // Tokens are estimated at four characters each: a 2000-character prompt projects 500 +
            // 4096 = 4596 tokens.
            var projected = prompt.Length / 4 + BudgetEstimateHeadroom;
            if (!ledger.CanSpend(stage, projected))
            {
                // Throwing before the inner call means an unaffordable request never reaches the
                // model and nothing is charged for it.
                throw new LlmBudgetExhaustedException(stage, projected, ledger.RemainingTokens, ledger.BudgetTokens);
            }

            var start = Stopwatch.GetTimestamp();
            var result = await inner(prompt, ct).ConfigureAwait(false);
            // Only successful calls are recorded; if the inner call throws, nothing is charged to
            // the ledger.
            ledger.Record(new LlmCallUsage(LedgerRoute, stage, prompt.Length / 4, result.Length / 4, true, Stopwatch.GetElapsedTime(start)));
            return result;
        };

    /// <summary>
    /// Counts logical calls and parse failures from an entry's transcript, excluding the
    /// <see cref="JsonRepairStage"/> records the loop appends alongside its own retries - those
    /// are redundant second attempts, not independent calls.
    /// </summary>
    private static (int Calls, int ParseFailures) ReadParseMetrics(string transcriptPath)
    {
        // A missing transcript, e.g. when no call was made, yields zero calls and zero parse
        // failures instead of an error.
        if (!File.Exists(transcriptPath))
        {
            return (0, 0);
        }

        var calls = 0;
        var parseFailures = 0;
        foreach (var line in File.ReadLines(transcriptPath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var record = TryParseLine(line);
            // Unusable lines are skipped, not counted as failures, so a torn final write cannot
            // raise the parse-failure rate.
            if (record is null || string.Equals(record.Stage, JsonRepairStage, StringComparison.Ordinal))
            {
                continue;
            }

            calls++;
            if (!record.ParseOk)
            {
                parseFailures++;
            }
        }

        return (calls, parseFailures);
    }

    // Malformed input (a torn final line after a crash-truncated write, or any record missing its
    // required fields) deserializes to null OR throws JsonException depending on exactly which
    // token the reader stops on, so both spellings of "unusable line" are handled identically here
    // rather than leaking the exception past this boundary.
    private static TranscriptLine? TryParseLine(string line)
    {
        try
        {
            return JsonSerializer.Deserialize<TranscriptLine>(line, s_transcriptJson);
        }
        catch (JsonException ex)
        {
            s_log.Warning(ex, "Skipping unparseable transcript line while computing parse-failure rate.");
            return null;
        }
    }

    private static LoopEvalEntryReport BuildEntryReport(
        string id, BenchmarkDesignResult before, BenchmarkDesignResult after,
        IterationResult loop, int calls, int parseFailures, long tokensSpent, long perEntry)
    {
        // Overall is the plain mean of the two scores: schematic 0.8 and board 0.6 give 0.7.
        var beforeOverall = (before.SchematicOverall + before.BoardOverall) / 2.0;
        var afterOverall = (after.SchematicOverall + after.BoardOverall) / 2.0;

        var rounds = loop.Rounds.Count;
        // A round survives when it was not reverted, so survived never exceeds rounds.
        var survived = loop.Rounds.Count(r => !r.Reverted);
        var counterfactuals = loop.Rounds.SelectMany(r => r.Outcomes).Where(o => o.CounterfactualDelta.HasValue).Select(o => o.CounterfactualDelta!.Value).ToList();
        // Only strictly positive counterfactual deltas count as beneficial; a zero delta counts as
        // measured but not beneficial.
        var cfBeneficial = counterfactuals.Count(d => d > 0.0);

        var agendaTotal = loop.Rounds.Sum(r => r.Agenda.Items.Count);
        var agendaValid = loop.Rounds.Sum(r => r.Agenda.Items.Count(LoopEvalProposalValidator.IsProposalValid));

        // With no rounds or agenda items the survival and validity rates default to 1.0, while
        // parse-failure and counterfactual rates default to 0.0.
        return new LoopEvalEntryReport(
            Id: id,
            Skipped: false,
            SkipReason: null,
            BeforeOverall: beforeOverall,
            AfterOverall: afterOverall,
            Delta: afterOverall - beforeOverall,
            StopReason: loop.StopReason,
            Rounds: rounds,
            SurvivedRounds: survived,
            SurvivalRate: rounds > 0 ? (double)survived / rounds : 1.0,
            CounterfactualMeasurements: counterfactuals.Count,
            CounterfactualBeneficial: cfBeneficial,
            CounterfactualBeneficialRate: counterfactuals.Count > 0 ? (double)cfBeneficial / counterfactuals.Count : 0.0,
            Calls: calls,
            ParseFailures: parseFailures,
            ParseFailureRate: calls > 0 ? (double)parseFailures / calls : 0.0,
            AgendaItemsTotal: agendaTotal,
            AgendaItemsValid: agendaValid,
            AgendaValidityRate: agendaTotal > 0 ? (double)agendaValid / agendaTotal : 1.0,
            TokensSpent: tokensSpent,
            PerEntryBudget: perEntry);
    }

    /// <summary>
    /// A dropped entry keeps the same empty-case defaults as a real entry with no rounds, and
    /// Skipped marks it apart.
    /// </summary>
    private static LoopEvalEntryReport FailedEntry(string id, long perEntry, string reason) => new(
        Id: id,
        Skipped: true,
        SkipReason: reason,
        BeforeOverall: 0,
        AfterOverall: 0,
        Delta: 0,
        StopReason: "",
        Rounds: 0,
        SurvivedRounds: 0,
        SurvivalRate: 1.0,
        CounterfactualMeasurements: 0,
        CounterfactualBeneficial: 0,
        CounterfactualBeneficialRate: 0,
        Calls: 0,
        ParseFailures: 0,
        ParseFailureRate: 0,
        AgendaItemsTotal: 0,
        AgendaItemsValid: 0,
        AgendaValidityRate: 1.0,
        TokensSpent: 0,
        PerEntryBudget: perEntry);

    /// <summary>One transcript record, matching <see cref="LlmTranscriptRecorder"/>'s JSONL shape.</summary>
    private sealed record TranscriptLine(string Stage, bool ParseOk);
}
