using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Blocks.Declarative;
using TorlaVo.AI.Specialists.Definitions;
using TorlaVo.AI.Specialists.Tools;

namespace TorlaVo.AI.Specialists;

/// <summary>
/// Non-interactive specialist eval sweep — sweeps a <see cref="SpecialistDefinition"/>'s
/// recorded scenarios through the real assembled specialist, entirely offline, and prints the
/// platform metrics (gate/convergence rate, uncited-numeric rate, tokens/session, assumptions).
///
/// <para><b>Why a runner and not bare tests.</b> The platform's product risk is "a specialist that
/// <i>looks</i> like it works" — so the deterministic sweep ITSELF must be runnable and its numbers
/// rendered (a stated number with no tool behind it must fail loudly). Exposed as a hidden CLI
/// command (<c>torlavo-cli sch specialist-eval</c>) plus a programmatic API
/// (<see cref="RunAsync"/>).</para>
///
/// <para><b>What it does NOT do — and must not.</b> It invokes no live model and needs no provider,
/// no network, and no input file — so it is safe to run in CI.</para>
///
/// <para><b>Exit codes.</b> <c>0</c> — the sweep completed; <c>2</c> — it completed but at least one
/// scenario stated a numeric claim no tool produced (the ZERO-uncited-numerics mandate is violated —
/// the hard stop condition); <c>1</c> — usage or setup error.</para>
/// </summary>
public static class SpecialistEvalCliRunner
{
    /// <summary>The specialist swept when <c>--specialist</c> is not given — the keystone.</summary>
    private const string DefaultSpecialistId = "power_management";

    /// <summary>File the rendered sweep is written to inside the output directory.</summary>
    private const string ReportFileName = "specialist-eval-report.json";

    /// <summary>
    /// Runs the <c>sch specialist-eval</c> command. Writes the human-readable sweep table to
    /// <paramref name="stdout"/> and the byte-stable JSON report to a file in the output directory.
    /// </summary>
    /// <param name="args">Command options (see <see cref="UsageText"/>).</param>
    /// <param name="stdout">Standard output — the sweep table and the written-report notice.</param>
    /// <param name="stderr">Standard error — usage and setup errors.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Process exit code: 0 on a clean sweep, 2 on an uncited numeric, 1 on usage/setup error.</returns>
    public static async Task<int> RunAsync(
        string[] args,
        TextWriter stdout,
        TextWriter stderr,
        CancellationToken cancellationToken = default)
    {
        // Null arguments are programmer errors, not usage errors, so they throw rather than return
        // exit code 1.
        ArgumentNullException.ThrowIfNull(args);
        ArgumentNullException.ThrowIfNull(stdout);
        ArgumentNullException.ThrowIfNull(stderr);

        // First pass — options first, so `--help` works and an unknown option is a usage error.
        string specialistId = DefaultSpecialistId;
        string? scenarioDir = null;
        string? outputDir = null;

        // Options are read left to right and a repeated option simply overwrites the earlier
        // value. TryReadValue advances i past each value it consumes.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // Help returns 0 at once, even if a later argument would have been an unknown
                // option.
                case "-h":
                case "--help":
                    await stdout.WriteLineAsync(UsageText).ConfigureAwait(false);
                    return 0;

                case "--specialist":
                    if (!TryReadValue(args, ref i, "--specialist", stderr, out string? id))
                    {
                        return 1;
                    }

                    // TryReadValue only returns true after it has assigned a value, so id is
                    // non-null here.
                    specialistId = id!;
                    break;

                case "--scenarios":
                    if (!TryReadValue(args, ref i, "--scenarios", stderr, out scenarioDir))
                    {
                        return 1;
                    }

                    break;

                case "-o":
                case "--output":
                    // The option's own spelling is passed through, so the error message names
                    // whichever of -o or --output was typed.
                    if (!TryReadValue(args, ref i, args[i], stderr, out outputDir))
                    {
                        return 1;
                    }

                    break;

                // A bare positional argument is rejected here too. This command takes no input
                // file.
                default:
                    await stderr.WriteLineAsync($"Unknown option: {args[i]}").ConfigureAwait(false);
                    return 1;
            }
        }

        // Resolve the specialist under test against an offline catalog — every definition plus
        // power_management, so any id an operator names is reachable.
        SpecialistCatalog catalog = new();
        // Both registration sets are loaded so that any id an operator names can be found. The
        // order only matters if two definitions share an id.
        ReviewerDefinitions.RegisterAll(catalog);
        PowerSpecialistDefinition.Register(catalog);

        // The null check guards a catalog whose TryGet could succeed while still yielding null.
        if (!catalog.TryGet(specialistId, out SpecialistDefinition? definition) || definition == null)
        {
            await stderr.WriteLineAsync(
                $"Error: no specialist with id '{specialistId}'. Available: " +
                $"{string.Join(", ", catalog.All.Select(d => d.Id))}.").ConfigureAwait(false);
            return 1;
        }

        // Resolve the scenarios to sweep — the built-in keystone corpus by default, or every
        // recorded *.json script under --scenarios. Loaded BEFORE any offline graph is built so a
        // bad path fails fast and loudly (a silently empty corpus would report a vacuous clean
        // sweep — the false green this command exists to rule out).
        IReadOnlyList<EvalScenario> scenarios;

        try
        {
            // A whitespace-only --scenarios value is treated the same as an absent one, so it
            // falls back to the built-in corpus.
            scenarios = string.IsNullOrWhiteSpace(scenarioDir)
                ? SpecialistEvalCorpus.LoadKeystones()
                : SpecialistEvalCorpus.LoadFromDirectory(scenarioDir);
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or InvalidOperationException)
        {
            await stderr.WriteLineAsync($"Error: {ex.Message}").ConfigureAwait(false);
            return 1;
        }

        // A corpus that loaded but is empty must fail. Otherwise the sweep would report zero
        // uncited numerics and exit 0 with nothing measured.
        if (scenarios.Count == 0)
        {
            await stderr.WriteLineAsync(
                $"Error: no recorded scenarios found" +
                $"{(scenarioDir == null ? " (built-in corpus)" : $" in {scenarioDir}")}.").ConfigureAwait(false);
            return 1;
        }

        SpecialistEvalReport report;

        try
        {
            // The factory is passed uncalled, so the runner decides when plugin sets are built.
            // Invalid-operation failures raised during the sweep count as setup errors.
            report = await SpecialistEvalRunner.RunAsync(
                definition, OfflinePluginFactory(), scenarios, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            await stderr.WriteLineAsync($"Error: {ex.Message}").ConfigureAwait(false);
            return 1;
        }

        // The table is printed before the report is written. A failed file write then still leaves
        // the results on stdout.
        await stdout.WriteLineAsync(SpecialistEvalRunner.RenderTable(report)).ConfigureAwait(false);
        // Without -o, the report lands in the process's current directory, not beside the
        // scenarios.
        await WriteReportAsync(outputDir ?? Directory.GetCurrentDirectory(), report, stdout, stderr)
            .ConfigureAwait(false);

        // The exit code depends only on the aggregate count. For example, one scenario with 1
        // uncited claim among four clean ones still gives exit code 2. A report-write failure
        // never changes the code.
        return report.Aggregate.UncitedNumericClaims > 0 ? 2 : 0;
    }

    /// <summary>
    /// Offline plugin factory for the chosen specialist: wires the real
    /// <see cref="PowerSpecialistPlugins"/> with offline backings — no session snapshot and no
    /// block vocabulary.
    /// </summary>
    private static Func<IReadOnlyList<object>> OfflinePluginFactory() => () => PowerSpecialistPlugins.Create(
        // No session snapshot offline (no input file).
        () => null,
        // No block vocabulary loaded offline.
        _ => Task.FromResult<BlockCatalog?>(null),
        () => null,
        null,
        null);

    /// <summary>
    /// Writes the rendered sweep as a UTF-8 JSON file into the output directory.
    /// </summary>
    private static async Task WriteReportAsync(
        string outputRoot,
        SpecialistEvalReport report,
        TextWriter stdout,
        TextWriter stderr)
    {
        // The path is built before the try block so the warning can name it even when directory
        // creation fails.
        string reportPath = Path.Combine(outputRoot, ReportFileName);

        try
        {
            // CreateDirectory is a no-op when the directory already exists, and it creates missing
            // parent directories.
            Directory.CreateDirectory(outputRoot);
            // WriteAllTextAsync with no encoding argument writes UTF-8 without a byte-order mark
            // and overwrites any existing report.
            await File.WriteAllTextAsync(reportPath, SpecialistEvalRunner.SerializeJson(report)).ConfigureAwait(false);
            await stdout.WriteLineAsync($"Report written to {reportPath}.").ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The table was already printed — a report-write failure must not be fatal, so the
            // operator still gets the sweep even if the file can't be laid down.
            await stderr.WriteLineAsync($"Warning: could not write eval report to {reportPath}: {ex.Message}")
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the value following an option, advancing <paramref name="i"/>. Writes an error and
    /// returns <c>false</c> when the option is the last argument (no value follows).
    /// </summary>
    private static bool TryReadValue(string[] args, ref int i, string option, TextWriter stderr, out string? value)
    {
        // An option that is the last argument has no value to read. For example, args =
        // ["--scenarios"] gives i + 1 == 1 == Length.
        if (i + 1 >= args.Length)
        {
            stderr.WriteLine($"Error: {option} requires a value.");

            value = null;

            return false;
        }

        // The pre-increment moves i onto the value, and the caller's loop increment then skips
        // past it. A value starting with "-" is accepted as is.
        value = args[++i];

        return true;
    }

    /// <summary>Console usage text — one option per row, mirroring <c>sch</c>'s help shape.</summary>
    private static string UsageText =>
        "Usage: torlavo-cli sch specialist-eval [options]\n" +
        "\n" +
        "Sweeps a specialist's recorded scenarios through the deterministic offline replay and reports\n" +
        "the platform metrics: gate-pass rate, attempts-per-block, the numeric-claims-without-tool-call\n" +
        "rate (the ZERO-uncited-numerics mandate), tokens/session, and assumptions surfaced. The output\n" +
        "is deterministic (invariant culture, no timestamps), so the report is byte-stable and doubles\n" +
        "as a CI gate — the command exits 2 if any scenario states a numeric no tool produced.\n" +
        "\n" +
        "With no --scenarios, sweeps the built-in keystone corpus (the four T18 power keystones). A\n" +
        "live-milestone transcript recorded as a script directory can be scored the same way.\n" +
        "\n" +
        "Options:\n" +
        "  --specialist <id>   Specialist to evaluate (default: power_management)\n" +
        "  --scenarios <dir>   Directory of recorded *.json scripts (default: built-in keystones)\n" +
        "  -o, --output <dir>  Directory to write specialist-eval-report.json into (default: cwd)\n" +
        "\n" +
        "Exit codes: 0 = swept clean; 1 = usage/setup error; 2 = an uncited numeric claim was found.";
}
