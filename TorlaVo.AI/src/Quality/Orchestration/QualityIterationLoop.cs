using Serilog;
using TorlaVo.AI.Gateway;
using TorlaVo.AI.Telemetry;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.IO;

namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>
/// The design quality-iteration loop. Each round measures the design (deterministic evidence),
/// has the specialists review it, has the master planner turn their findings into one agenda,
/// optionally labels each delta-append item with its solo counterfactual score, executes the
/// agenda and measures again. A round that leaves the mean overall score lower is rolled back
/// (the design files restored) and its diagnosis is handed to the planner in later rounds, so the
/// loop never ends worse than it started. It stops at the round limit, when the budget is spent,
/// or when the planner has nothing actionable.
/// </summary>
public sealed class QualityIterationLoop
{
    private static readonly ILogger s_log = Log.ForContext<QualityIterationLoop>();

    private readonly MasterPlanner _planner;
    private readonly SpecialistRegistry _specialists;
    private readonly RepairActionExecutor _executor;
    private readonly TokenLedger _ledger;
    private readonly IterationOptions _options;

    public QualityIterationLoop(
        MasterPlanner planner,
        SpecialistRegistry specialists,
        RepairActionExecutor executor,
        TokenLedger ledger,
        IterationOptions options)
    {
        _planner = planner ?? throw new ArgumentNullException(nameof(planner));
        _specialists = specialists ?? throw new ArgumentNullException(nameof(specialists));
        _executor = executor ?? throw new ArgumentNullException(nameof(executor));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public async Task<IterationResult> RunAsync(string schematicPath, string boardPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(schematicPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(boardPath);

        List<IterationRound> rounds = [];
        // This first measurement becomes round 1's "before". Each later round starts from the
        // previous round's closing measurement.
        EvidenceBundle evidence = Measure(schematicPath, boardPath);
        string stopReason = "max-rounds";
        // A zero or negative MaxRounds runs no rounds and leaves the stop reason at "max-rounds".
        for (int round = 1; round <= Math.Max(0, _options.MaxRounds); round++)
        {
            ct.ThrowIfCancellationRequested();
            // A BudgetTokens of zero or less means no limit. The check runs only between rounds,
            // so a round that exhausts the budget part-way surfaces through the exception below.
            if (_options.BudgetTokens > 0 && _ledger.SpentTokens >= _options.BudgetTokens)
            {
                stopReason = "budget-exhausted";
                break;
            }

            IterationRound? done;
            try
            {
                using (LlmCallContext.Begin(round: round))
                {
                    done = await RunRoundAsync(round, evidence, rounds, schematicPath, boardPath, ct).ConfigureAwait(false);
                }
            }
            catch (LlmBudgetExhaustedException ex)
            {
                // Exhaustion ends the loop without recording the round, so its changes are neither
                // kept in the history nor restored here.
                s_log.Information("Quality loop round {Round} stopped: {Message}", round, ex.Message);
                stopReason = "budget-exhausted";
                break;
            }

            if (done is null)
            {
                stopReason = "no-actionable-items";
                break;
            }

            rounds.Add(done);
            // Rolled-back rounds are measured again too, so the next round reviews the restored
            // files.
            evidence = Measure(schematicPath, boardPath);
        }

        // The final scores are the last measurement's, or the first one's when no round ran.
        return new IterationResult(rounds, stopReason, evidence.Sqc.Overall, evidence.Bqc.Overall);
    }

    /// <summary>One round; null when the planner's agenda holds nothing to execute.</summary>
    private async Task<IterationRound?> RunRoundAsync(
        int round,
        EvidenceBundle before,
        IReadOnlyList<IterationRound> history,
        string schematicPath,
        string boardPath,
        CancellationToken ct)
    {
        IReadOnlyList<SpecialistFinding> findings = await _specialists.ReviewAsync(before, ct).ConfigureAwait(false);
        // Only reverted rounds reach the planner, so it can avoid repeating what made the design
        // worse.
        List<IterationRound> reverted = [.. history.Where(r => r.Reverted)];
        RepairAgenda agenda;
        using (LlmCallContext.Begin(stage: "planner-synthesize"))
        {
            agenda = await _planner.SynthesizeAsync(before, findings, reverted, ct).ConfigureAwait(false);
        }

        if (agenda.Items.Count == 0)
        {
            return null;
        }

        // Labels are keyed by agenda index. When scoring is off the map is empty and no outcome
        // gets a delta.
        IReadOnlyDictionary<int, double?> labels = _options.CounterfactualScoring
            ? await new CounterfactualScorer(_executor, schematicPath, boardPath)
                .ScoreAsync(agenda, before.MeanOverall, ct).ConfigureAwait(false)
            : new Dictionary<int, double?>();

        // The snapshot is taken directly before execution, so a restore returns the files to their
        // state just before the executor ran.
        Dictionary<string, byte[]?> snapshot = Snapshot(schematicPath, boardPath);
        IReadOnlyList<RepairOutcome> executed = await _executor.ExecuteAsync(agenda, ct).ConfigureAwait(false);
        List<RepairOutcome> outcomes = [.. executed.Select(outcome =>
        {
            // This is a reference match, so two items with equal values still get their own
            // labels. An outcome whose item is not one of the agenda's instances gets none.
            int index = IndexOf(agenda, outcome.Item);
            return index >= 0 && labels.TryGetValue(index, out double? delta)
                ? outcome with { CounterfactualDelta = delta }
                : outcome;
        })];

        EvidenceBundle after;
        try
        {
            after = Measure(schematicPath, boardPath);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A design that can no longer be read back is worse than any score: restore it.
            s_log.Warning(ex, "Quality loop round {Round} left an unreadable design; rolling it back.", round);
            Restore(snapshot);
            // The before scores stand in for after, so every score delta in this diagnosis is
            // zero.
            return new IterationRound(round, before.Sqc.Overall, before.Bqc.Overall, before.Sqc.Overall, before.Bqc.Overall,
                findings, agenda, outcomes, Reverted: true,
                Diagnose(before, before, outcomes, [$"design unreadable after the round ({ex.Message})"]));
        }

        // Only a strictly lower mean rolls back. For example, 71.5 -> 71.5 keeps the round.
        if (after.MeanOverall < before.MeanOverall)
        {
            Restore(snapshot);
            RoundDiagnosis diagnosis = Diagnose(before, after, outcomes, WorsenedViolations(before, after));
            s_log.Information("Quality loop round {Round} measured worse ({Before:F2} -> {After:F2}); rolled back.",
                round, before.MeanOverall, after.MeanOverall);
            return new IterationRound(round, before.Sqc.Overall, before.Bqc.Overall, after.Sqc.Overall, after.Bqc.Overall,
                findings, agenda, outcomes, Reverted: true, diagnosis);
        }

        return new IterationRound(round, before.Sqc.Overall, before.Bqc.Overall, after.Sqc.Overall, after.Bqc.Overall,
            findings, agenda, outcomes, Reverted: false);
    }

    private static int IndexOf(RepairAgenda agenda, RepairAgendaItem item)
    {
        for (int i = 0; i < agenda.Items.Count; i++)
        {
            if (ReferenceEquals(agenda.Items[i], item))
            {
                return i;
            }
        }

        return -1;
    }

    private static EvidenceBundle Measure(string schematicPath, string boardPath)
        => EvidenceBundleBuilder.Build(
            SchematicHierarchyLoader.LoadHierarchy(schematicPath),
            KicadPcbParser.ParseFile(boardPath),
            new QualitySettings());

    /// <summary>
    /// Deltas are after minus before. A missing ERC or DRC report counts as zero errors.
    /// </summary>
    private static RoundDiagnosis Diagnose(
        EvidenceBundle before, EvidenceBundle after, IReadOnlyList<RepairOutcome> outcomes, IReadOnlyList<string> worsened)
        => new(
            after.Sqc.Overall - before.Sqc.Overall,
            after.Bqc.Overall - before.Bqc.Overall,
            after.MeanOverall - before.MeanOverall,
            (after.Erc?.ErrorCount ?? 0) - (before.Erc?.ErrorCount ?? 0),
            (after.Drc?.ErrorCount ?? 0) - (before.Drc?.ErrorCount ?? 0),
            worsened,
            [.. outcomes.Where(o => o.Succeeded).Select(o => $"{o.Item.Action} '{o.Item.Target}'")]);

    /// <summary>Rules with more active violations after the round than before, with the counts.</summary>
    private static IReadOnlyList<string> WorsenedViolations(EvidenceBundle before, EvidenceBundle after)
    {
        // Excluded violations are ignored, and SQC and BQC counts for the same rule id are added
        // together.
        Dictionary<string, int> Count(EvidenceBundle evidence)
            => evidence.Sqc.Violations.Where(v => !v.IsExcluded).Select(v => v.RuleId)
                .Concat(evidence.Bqc.Violations.Where(v => !v.IsExcluded).Select(v => v.RuleId))
                .GroupBy(id => id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        Dictionary<string, int> was = Count(before);
        // Only rules whose count rose are listed, so a new rule reads "rule: 0 -> 2". Ordinal
        // sorting keeps the list stable across runs.
        return [.. Count(after)
            .Where(kv => kv.Value > was.GetValueOrDefault(kv.Key))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => $"{kv.Key}: {was.GetValueOrDefault(kv.Key)} -> {kv.Value}")];
    }

    /// <summary>The design files a round may change: every schematic sheet beside the root, the board and the delta store.</summary>
    private Dictionary<string, byte[]?> Snapshot(string schematicPath, string boardPath)
    {
        // Only sheets directly in the root's directory are captured. A sheet created elsewhere, or
        // created during the round, is not in the snapshot and survives a restore.
        IEnumerable<string> sheets = Directory.EnumerateFiles(
            Path.GetDirectoryName(Path.GetFullPath(schematicPath))!, "*.kicad_sch");
        Dictionary<string, byte[]?> files = new(StringComparer.Ordinal);
        // Distinct full paths keep the root sheet from being captured twice. An unset delta path
        // is dropped.
        foreach (string path in sheets.Append(schematicPath).Append(boardPath).Append(_executor.DeltaFilePath ?? string.Empty)
                     .Where(path => path.Length > 0)
                     .Select(Path.GetFullPath)
                     .Distinct(StringComparer.Ordinal))
        {
            // Null records that the file was absent when the snapshot was taken.
            files[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        return files;
    }

    private static void Restore(Dictionary<string, byte[]?> snapshot)
    {
        foreach ((string path, byte[]? bytes) in snapshot)
        {
            if (bytes is null)
            {
                // A file absent before the round, such as a delta store first written by it, is
                // removed.
                File.Delete(path);
            }
            else
            {
                File.WriteAllBytes(path, bytes);
            }
        }
    }
}
