using System.Globalization;
using System.Text;
using TorlaVo.AI.Telemetry;

namespace TorlaVo.AI.Benchmark;

/// <summary>
/// CLI orchestration for <c>sch loop-eval</c> — parsing, and the runner-then-write-then-gate
/// flow. Kept here (not in the CLI project) so it is unit-testable end to end against a fake
/// reviewer sender; <c>TorlaVo.CLI/LoopEvalCommand.cs</c> is only the composition root.
/// Exit codes mirror <c>sch scoreboard</c>: <c>0</c> clean, <c>1</c> errors, <c>2</c> gate
/// fail.
/// The committed <c>loop-eval-baselines.json</c> is first written by the live baseline
/// run, after which <c>--gate</c> compares every run against it.
/// </summary>
public static class LoopEvalCliRunner
{
    /// <summary>The human-readable sweep file, written next to the JSON report.</summary>
    public const string MarkdownReportFileName = "loop-eval-report.md";

    /// <summary>Default token budget for the sweep, split evenly per entry.</summary>
    public const long DefaultBudget = 500_000;

    /// <summary>Default loop rounds per entry.</summary>
    public const int DefaultRounds = 1;

    /// <summary>Exit code when a <c>--gate</c> comparison fails.</summary>
    public const int GateFailedExitCode = 2;

    /// <summary>
    /// Printed verbatim by -h/--help. Keep the defaults listed here in step with DefaultRounds and
    /// DefaultBudget, because the text does not read those constants.
    /// </summary>
    private const string UsageText = """
Usage: torlavo-cli sch loop-eval --route <alias> [options]

Scores a candidate reviewer route against the roundtrip corpus (spec §5 W5): for each
entry it generates the design from its recorded spec, runs the quality-iteration loop
with counterfactual scoring on the candidate route (the planner route stays
pcb-assist-planner — only the reviewer route is under eval), and collects the
proposal-quality metrics. Writes loop-eval-report.json + loop-eval-report.md and, from
the shared token ledger, the cost-report pair. Requires a configured AI provider
(set TORLAVO_AI_KEY).

Options:
  --route <alias>      Candidate reviewer route/alias under evaluation (required)
  --entries <a,b,...>  Comma-separated corpus entry ids (default: the whole corpus)
  --rounds <n>         Rounds each entry's loop runs (default 1)
  --budget <tokens>    Whole-sweep token budget, split evenly per entry (default 500000)
  --gate <baseline>    Score the report against a committed loop-eval baseline file and
                       print the pass/fail verdict (exit 2 on failure)
  -o, --output <dir>   Directory to write the reports into (required)
""";

    /// <summary>Parsed command-line options.</summary>
    /// <param name="Route">The candidate reviewer route/alias under evaluation.</param>
    /// <param name="Entries">Corpus entry ids to run (<c>null</c>/empty = the whole corpus).</param>
    /// <param name="Rounds">Loop rounds per entry.</param>
    /// <param name="Budget">Whole-sweep token budget, split evenly per entry.</param>
    /// <param name="GatePath">Path to a committed loop-eval baseline file (<c>null</c> = no gate).</param>
    /// <param name="OutputDirectory">Directory the reports are written into.</param>
    public sealed record Options(
        string Route,
        IReadOnlyList<string>? Entries,
        int Rounds,
        long Budget,
        string? GatePath,
        string OutputDirectory);

    /// <summary>
    /// Parses the <c>loop-eval</c> arguments. On <c>-h</c>/<c>--help</c> writes the usage
    /// text and returns an exit code (<c>0</c>), no options; on a parse error writes to
    /// <paramref name="stderr"/> and returns <c>1</c>.
    /// </summary>
    public static (int? ExitCode, Options? Options) Parse(string[] args, TextWriter stdout, TextWriter stderr)
    {
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(stdout);
        ArgumentNullException.ThrowIfNull(stderr);

        // Each option overwrites its local, so a repeated flag keeps its last value. The locals
        // start at the documented defaults, which stand when a flag is absent.
        string? route = null;
        IReadOnlyList<string>? entries = null;
        int rounds = DefaultRounds;
        long budget = DefaultBudget;
        string? gatePath = null;
        string? outputDirectory = null;

        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // Help wins only if it comes before any bad option. Options are parsed left to
                // right, and the first error returns 1 before a later --help is reached.
                case "-h" or "--help":
                    stdout.WriteLine(UsageText);
                    return (0, null);
                case "--route":
                    if (!TryReadValue(args, ref i, "--route", stderr, out route)) return (1, null);
                    break;
                case "--entries":
                    if (!TryReadValue(args, ref i, "--entries", stderr, out string entriesText)) return (1, null);
                    // Blank and whitespace-only pieces are dropped. For example "a, ,b," gives [a,
                    // b], and "," gives an empty list. An empty list is passed on as is, not
                    // turned back into null.
                    entries = entriesText.Split(',').Select(e => e.Trim()).Where(e => e.Length > 0).ToList();
                    break;
                case "--rounds":
                    if (!TryReadValue(args, ref i, "--rounds", stderr, out string roundsText)) return (1, null);
                    // The invariant culture keeps parsing independent of the user's locale. A
                    // value of zero or below is rejected, and so is text that overflows int.
                    if (!int.TryParse(roundsText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out rounds) || rounds < 1)
                    {
                        stderr.WriteLine($"Error: --rounds must be a positive integer (got '{roundsText}').");
                        return (1, null);
                    }
                    break;
                case "--budget":
                    if (!TryReadValue(args, ref i, "--budget", stderr, out string budgetText)) return (1, null);
                    // The budget is split evenly per entry downstream, so 0 is rejected here. For
                    // example, 500000 over 4 entries gives 125000 each.
                    if (!long.TryParse(budgetText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out budget) || budget < 1)
                    {
                        stderr.WriteLine($"Error: --budget must be a positive integer (got '{budgetText}').");
                        return (1, null);
                    }
                    break;
                case "--gate":
                    if (!TryReadValue(args, ref i, "--gate", stderr, out gatePath)) return (1, null);
                    break;
                case "-o":
                case "--output":
                    // The spelling the user typed is passed as the option name, so the error
                    // message reads "-o requires a value" or "--output requires a value".
                    if (!TryReadValue(args, ref i, args[i], stderr, out outputDirectory)) return (1, null);
                    break;
                default:
                    stderr.WriteLine($"Unknown option: {args[i]}");
                    return (1, null);
            }
        }

        // Required options are checked only after the loop, so they may appear in any order.
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(route))
        {
            stderr.WriteLine("Error: --route <alias> is required. See 'sch loop-eval --help'.");
            return (1, null);
        }
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            stderr.WriteLine("Error: an output directory is required (-o <dir>).");
            return (1, null);
        }

        // A null exit code tells the caller to go on and run with these options. A non-null code
        // means stop and return it.
        return (null, new Options(route, entries, rounds, budget, gatePath, outputDirectory));
    }

    /// <summary>
    /// Runs <paramref name="options"/> end to end: sweep, write the JSON report plus the
    /// markdown rendering and (when the sweep attached one) the cost-report pair, optionally
    /// gate. <paramref name="senderFactory"/> builds the candidate reviewer client for the
    /// route — production wires the configured provider, tests a fake sentence in, sentence
    /// out.
    /// <paramref name="pricing"/> is the
    /// route's price lookup for the cost report — null skips the report (the JSON keeps its
    /// token counts either way).
    /// </summary>
    public static async Task<int> RunAsync(
        Options options,
        Func<string, Func<string, CancellationToken, Task<string>>> senderFactory,
        TokenLedger? sharedLedger,
        ModelPricing? pricing,
        string runId,
        TextWriter stdout,
        TextWriter stderr,
        string? corpusRoot = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(senderFactory);
        ArgumentNullException.ThrowIfNull(stdout);
        ArgumentNullException.ThrowIfNull(stderr);

        LoopEvalBaseline? baseline = null;
        // The baseline is loaded before the sweep so that a missing file fails fast with exit 1,
        // before any tokens are spent. A file that exists but does not parse makes Load throw
        // instead.
        if (options.GatePath != null)
        {
            baseline = LoopEvalBaselines.TryLoad(options.GatePath);
            if (baseline == null)
            {
                await stderr.WriteLineAsync($"Error: loop-eval baseline file not found: {options.GatePath}. The committed baseline is first written by the T15 live run; run without --gate until it exists.").ConfigureAwait(false);
                return 1;
            }
        }

        LoopEvalReport report = await LoopEvalRunner.RunAsync(
            new LoopEvalOptions
            {
                OutputDirectory = options.OutputDirectory,
                RouteLabel = options.Route,
                Entries = options.Entries,
                CorpusRoot = corpusRoot,
                Rounds = options.Rounds,
                Budget = options.Budget,
                RunId = runId,
                SharedLedger = sharedLedger,
            },
            senderFactory,
            ct).ConfigureAwait(false);

        // The gate is computed only when a baseline was loaded. With no --gate, the run never
        // returns 2.
        LoopEvalGateResult? gate = baseline == null ? null : LoopEvalGate.Evaluate(report, baseline);

        // The outputs are written before the exit code is decided, so a failed gate still leaves
        // the full report on disk.
        await WriteOutputsAsync(options.OutputDirectory, report, baseline, gate, sharedLedger, pricing, runId, ct)
            .ConfigureAwait(false);
        PrintSummary(report, gate, options.OutputDirectory, stdout);

        // A property pattern on a nullable value: a null gate (no --gate) falls through to 0.
        // Failed entries alone never change the exit code.
        return gate is { Passed: false } ? GateFailedExitCode : 0;
    }

    /// <summary>Writes the markdown sweep report and the cost-report pair next to the JSON report.</summary>
    internal static async Task WriteOutputsAsync(
        string outputDir,
        LoopEvalReport report,
        LoopEvalBaseline? baseline,
        LoopEvalGateResult? gate,
        TokenLedger? ledger,
        ModelPricing? pricing,
        string runId,
        CancellationToken ct = default)
    {
        // Directories are created before writing. This is a no-op if the directory already exists.
        Directory.CreateDirectory(outputDir);

        await File.WriteAllTextAsync(Path.Combine(outputDir, MarkdownReportFileName), RenderMarkdown(report, baseline, gate), ct)
            .ConfigureAwait(false);

        // The cost report needs both a ledger and pricing, and is skipped silently when either is
        // missing.
        if (ledger != null && pricing != null)
            await UsageReportWriter.WriteAsync(outputDir, runId, ledger, pricing, ct).ConfigureAwait(false);
    }

    /// <summary>Renders the human-readable sweep report (mirrors the roundtrip md report's shape).</summary>
    internal static string RenderMarkdown(LoopEvalReport report, LoopEvalBaseline? baseline, LoopEvalGateResult? gate)
    {
        ArgumentNullException.ThrowIfNull(report);
        CultureInfo ci = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();

        sb.AppendLine(ci, $"# Loop-eval report — {report.RunId}");
        sb.AppendLine();
        sb.AppendLine(ci, $"Route `{report.RouteLabel}` · {report.SucceededCount}/{report.EntryCount} entries succeeded · generated {report.GeneratedUtc}");
        sb.AppendLine();
        sb.AppendLine("## Per-entry metrics");
        sb.AppendLine();
        sb.AppendLine("| Entry | Before | After | Lift | Kept | Item+ | ParseFail | Valid | Tokens | Stop |");
        sb.AppendLine("|---|---:|---:|---:|---:|---:|---:|---:|---:|---|");
        // Failed entries have no metrics, so they are kept out of this table and listed separately
        // below.
        foreach (LoopEvalEntryReport e in report.Entries.Where(e => !e.Failed))
        {
            // The lift format's three sections force an explicit sign and show zero as "+0.00".
            // For example, 0.5 renders "+0.50" and -0.25 renders "-0.25". The fractions shown are
            // numerator/denominator counts, not rates.
            sb.AppendLine(ci, $"| {e.Id} | {e.BeforeMean:F1} | {e.AfterMean:F1} | {e.Lift:+0.00;-0.00;+0.00} | {e.KeptRounds}/{e.Rounds} | {e.PositiveItems}/{e.LabeledItems} | {e.ParseFailures}/{e.Calls} | {e.ValidAgendaItems}/{e.AgendaItems} | {e.TokensSpent:N0} | {e.StopReason} |");
        }
        sb.AppendLine();
        if (report.FailedCount > 0)
        {
            sb.AppendLine(ci, $"Failed entries ({report.FailedCount}, excluded from the aggregate):");
            foreach (LoopEvalEntryReport e in report.Entries.Where(e => e.Failed))
                sb.AppendLine(ci, $"- `{e.Id}`: {e.FailureReason}");
            sb.AppendLine();
        }

        sb.AppendLine("## Aggregate");
        sb.AppendLine();
        sb.AppendLine("| Metric | Value |");
        sb.AppendLine("|---|---:|");
        sb.AppendLine(ci, $"| kept-round rate | {report.KeptRate:F3} |");
        sb.AppendLine(ci, $"| mean lift | {report.MeanLift:+0.00;-0.00;+0.00} |");
        sb.AppendLine(ci, $"| item-positive rate | {report.ItemPositiveRate:F3} |");
        sb.AppendLine(ci, $"| parse-failure rate | {report.ParseFailureRate:F3} |");
        sb.AppendLine(ci, $"| proposal-validity rate | {report.ProposalValidityRate:F3} |");
        sb.AppendLine(ci, $"| tokens spent / budget | {report.TokensSpent:N0} / {report.TokenBudget:N0} |");
        sb.AppendLine();

        // Both the baseline and the gate are required. RunAsync sets them together, but this
        // method can be called directly with only one.
        if (baseline != null && gate != null)
        {
            sb.AppendLine("## Gate");
            sb.AppendLine();
            sb.AppendLine(ci, $"Baseline `{baseline.RunId}` ({baseline.Date})");
            sb.AppendLine();
            sb.AppendLine("| Criterion | Candidate | Threshold | Cmp | Verdict |");
            sb.AppendLine("|---|---:|---:|:-:|:-:|");
            // Exactly three criteria are rendered, in a fixed order, matching what the verdict
            // line sums up.
            AppendCriterion(sb, ci, gate.KeptRate);
            AppendCriterion(sb, ci, gate.MeanLift);
            AppendCriterion(sb, ci, gate.ParseFailureRate);
            sb.AppendLine();
            sb.AppendLine(ci, $"**Gate: {(gate.Passed ? "PASS" : "FAIL")}**");
        }

        return sb.ToString();
    }

    private static void AppendCriterion(StringBuilder sb, CultureInfo ci, LoopEvalCriterion c)
        => sb.AppendLine(ci, $"| {c.Name} | {c.Candidate:F3} | {c.Threshold:F3} | {c.Comparison} | {(c.Passed ? "PASS" : "FAIL")} |");

    private static void PrintSummary(LoopEvalReport report, LoopEvalGateResult? gate, string outputDir, TextWriter stdout)
    {
        CultureInfo ci = CultureInfo.InvariantCulture;
        // string.Create with the invariant culture keeps the decimal and thousands separators
        // stable in console output.
        stdout.WriteLine(string.Create(ci,
            $"Loop-eval '{report.RouteLabel}': {report.SucceededCount}/{report.EntryCount} entries · "
            + $"kept-rate {report.KeptRate:F3} · mean-lift {report.MeanLift:+0.00;-0.00;+0.00} · "
            + $"parse-fail {report.ParseFailureRate:F3} · {report.TokensSpent:N0}/{report.TokenBudget:N0} tokens."));
        if (report.FailedCount > 0)
            stdout.WriteLine(string.Create(ci, $"Dropped {report.FailedCount} entry(ies): {string.Join(", ", report.FailedEntryIds)}."));
        stdout.WriteLine($"Report written to {Path.Combine(outputDir, MarkdownReportFileName)}.");
        if (gate != null)
            stdout.WriteLine($"Gate: {(gate.Passed ? "PASS" : "FAIL")}.");
    }

    private static bool TryReadValue(string[] args, ref int i, string option, TextWriter stderr, out string value)
    {
        // value is set to "" on failure only to satisfy out. Callers return at once when this
        // returns false.
        if (i + 1 >= args.Length) { stderr.WriteLine($"Error: {option} requires a value."); value = ""; return false; }
        // The pre-increment consumes the value, so the loop's i++ moves on to the next flag. A
        // value beginning with "-" is still taken as the value.
        value = args[++i];
        return true;
    }
}
