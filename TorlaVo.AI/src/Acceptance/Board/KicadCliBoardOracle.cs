/*
 * Runs KiCad's command-line DRC over a saved board and turns its JSON report into a DrcSummary.
 * TryRunSerializedCachedAsync first finds the tool on PATH. It then builds a cache key from the
 * board hash, the sibling schematic hierarchy hash and ToolIdentity, and only on a cache miss
 * calls RunAsync under the single-slot gate. RunAsync starts the tool so that it writes the report
 * to a temp file, bounds the run by RunTimeout and hands the parsed JSON to Summarize. When parity
 * ran, Summarize re-parses the board and schematic from disk and sends the parity occurrences to
 * KicadSchematicParityPolicy.Evaluate.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using TorlaVo.Core.IO;

namespace TorlaVo.AI.Acceptance.Board;

/// <summary>
/// The independent truth oracle of a board gate: KiCad's own <c>kicad-cli pcb drc</c> run over the
/// saved board (with schematic parity against the sibling schematic when one exists). kicad-cli is
/// optional: with no install on PATH the oracle yields no summary and the gate records it as not run.
/// Runs are serialized (one kicad-cli at a time) and cached per board content, schematic hierarchy
/// content and tool identity for the life of the process.
/// </summary>
public static class KicadCliBoardOracle
{
    /// <summary>Identity of the oracle's invocation; part of the gate fingerprint.</summary>
    public const string ToolIdentity = "kicad-cli pcb drc --format json --severity-all --schematic-parity (v1)";

    /// <summary>Wall-clock bound of one kicad-cli run; past it the process tree is killed.</summary>
    public static TimeSpan RunTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The single slot is shared by every caller in the process, so a second board waits here until
    /// the running tool exits.
    /// </summary>
    private static readonly SemaphoreSlim s_gate = new(1, 1);
    /// <summary>
    /// Keys have the form "boardSha|hierarchySha|ToolIdentity". Entries are never removed, and only
    /// non-null summaries are stored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DrcSummary> s_cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Captures the quoted file name of a "Sheet file" or "Sheetfile" property, with F in either
    /// case. A match that runs past two seconds throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex s_sheetFile = new(
        "\\(property\\s+\"Sheet ?[Ff]ile\"\\s+\"([^\"]+)\"", RegexOptions.Compiled, TimeSpan.FromSeconds(2));

    /// <summary>What one kicad-cli DRC run reported, with the parity occurrences classified by <see cref="KicadSchematicParityPolicy"/>.</summary>
    public readonly record struct DrcSummary(
        int TotalErrorViolations,
        IReadOnlyList<string> ErrorViolationDetails,
        IReadOnlyDictionary<string, int> WarningCountsByType,
        bool SchematicParityRan,
        int SchematicParityRawCount,
        int SchematicParityAcceptedCount,
        int SchematicParityUnexplainedCount,
        IReadOnlyDictionary<string, int> SchematicParityAcceptedCountsByReason,
        IReadOnlyList<string> SchematicParityAcceptedDetails,
        IReadOnlyList<string> SchematicParityUnexplainedDetails);

    /// <summary>The kicad-cli on PATH, or null when none is installed.</summary>
    public static string? LocateKicadCli()
    {
        // File.Exists does not apply executable extensions, so the Windows name must carry ".exe"
        // explicitly.
        string name = OperatingSystem.IsWindows() ? "kicad-cli.exe" : "kicad-cli";
        // PATH directories are tried in order and the first one holding the executable wins. An
        // unset PATH yields no candidates and so null.
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(directory => Path.Combine(directory, name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>Lower-case hex SHA-256 of a file's bytes.</summary>
    public static string ComputeFileSha256(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // The result is 64 lower-case hex characters, which makes it usable directly inside the
        // cache key.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// Hash over the board's sibling schematic (same name, <c>.kicad_sch</c>) and every sub-sheet it
    /// places, by relative path and content in ordinal order; <c>"none"</c> when there is no sibling schematic.
    /// </summary>
    public static string ComputeSiblingSchematicHierarchySha256(string boardPath)
    {
        // The sibling is found by swapping the extension, so "board.kicad_pcb" looks for
        // "board.kicad_sch" in the same directory.
        string root = Path.ChangeExtension(Path.GetFullPath(boardPath), ".kicad_sch");
        if (!File.Exists(root))
        {
            return "none";
        }

        string directory = Path.GetDirectoryName(root)!;
        SortedDictionary<string, string> files = new(StringComparer.Ordinal);
        // The hierarchy is walked breadth-first from the root sheet.
        Queue<string> pending = new([root]);
        while (pending.Count > 0)
        {
            string file = pending.Dequeue();
            // Keys are made relative to the root's directory and use forward slashes, for example
            // "sub/power.kicad_sch". The same hierarchy then hashes identically wherever it lives
            // and on either path separator.
            string key = Path.GetRelativePath(directory, file).Replace('\\', '/');
            // A sheet placed several times, or a cycle of sheets, is hashed and scanned only once.
            if (files.ContainsKey(key))
            {
                continue;
            }

            if (!File.Exists(file))
            {
                // A placed sheet whose file is missing still changes the hierarchy's identity.
                files[key] = "missing";
                continue;
            }

            files[key] = ComputeFileSha256(file);
            // Sheet references are resolved relative to the sheet file that contains them, not
            // relative to the root.
            foreach (Match match in s_sheetFile.Matches(File.ReadAllText(file)))
            {
                pending.Enqueue(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, match.Groups[1].Value)));
            }
        }

        // The sorted dictionary yields one "key=hash" line per file in ordinal key order. The
        // result therefore does not depend on the order in which the walk visited the files.
        string manifest = string.Join("\n", files.Select(kv => $"{kv.Key}={kv.Value}"));
        return Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(manifest)));
    }

    /// <summary>
    /// Runs kicad-cli DRC over the board (one run at a time), or returns the cached summary of the
    /// same board and hierarchy content. Null when kicad-cli is not installed or produced no report;
    /// <see cref="TimeoutException"/> when the run overran <see cref="RunTimeout"/>.
    /// </summary>
    public static async Task<DrcSummary?> TryRunSerializedCachedAsync(string boardPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(boardPath);
        string? cli = LocateKicadCli();
        if (cli is null)
        {
            return null;
        }

        // Because ToolIdentity is part of the key, changing that constant makes every earlier
        // cache entry unreachable.
        string key = $"{ComputeFileSha256(boardPath)}|{ComputeSiblingSchematicHierarchySha256(boardPath)}|{ToolIdentity}";
        // This fast path skips the gate entirely when an identical board and hierarchy were
        // already checked.
        if (s_cache.TryGetValue(key, out DrcSummary cached))
        {
            return cached;
        }

        await s_gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // This second check catches a summary stored by another caller while this one was
            // waiting for the gate.
            if (s_cache.TryGetValue(key, out cached))
            {
                return cached;
            }

            DrcSummary? summary = await RunAsync(cli, Path.GetFullPath(boardPath), cancellationToken).ConfigureAwait(false);
            // A null result, meaning no report or an unreadable one, is not cached, so a later
            // call runs the tool again.
            if (summary is { } value)
            {
                s_cache[key] = value;
            }

            return summary;
        }
        finally
        {
            // Releasing in finally keeps a timeout or exception from blocking every later run.
            s_gate.Release();
        }
    }

    private static async Task<DrcSummary?> RunAsync(string cli, string boardPath, CancellationToken cancellationToken)
    {
        string schematicPath = Path.ChangeExtension(boardPath, ".kicad_sch");
        // Parity is requested only when the sibling schematic exists. Summarize receives the same
        // flag.
        bool parity = File.Exists(schematicPath);
        // A fresh GUID per run keeps concurrent processes or leftover files from sharing a report
        // path.
        string output = Path.Combine(Path.GetTempPath(), $"torlavo-drc-{Guid.NewGuid():N}.json");
        ProcessStartInfo start = new(cli)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(boardPath)!,
        };
        // ArgumentList passes each argument separately, so paths containing spaces need no
        // quoting.
        foreach (string argument in new[] { "pcb", "drc", "--format", "json", "--severity-all", "--units", "mm" })
        {
            start.ArgumentList.Add(argument);
        }

        if (parity)
        {
            start.ArgumentList.Add("--schematic-parity");
        }

        start.ArgumentList.Add("--output");
        start.ArgumentList.Add(output);
        start.ArgumentList.Add(boardPath);

        try
        {
            using Process process = Process.Start(start) ?? throw new InvalidOperationException("kicad-cli did not start.");
            // Both pipes are drained concurrently so the child cannot stall on a full buffer. They
            // use CancellationToken.None so the reads can finish after a kill, and their text is
            // never used.
            Task<string> stdout = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            Task<string> stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
            using CancellationTokenSource bound = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked token trips on either caller cancellation or RunTimeout.
            bound.CancelAfter(RunTimeout);
            try
            {
                await process.WaitForExitAsync(bound.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The whole process tree is killed in both cases. A caller cancellation then
                // surfaces as OperationCanceledException, and any other cancellation is reported
                // as a timeout.
                process.Kill(entireProcessTree: true);
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException(
                    $"kicad-cli pcb drc did not finish within {RunTimeout.TotalSeconds:F0}s on '{Path.GetFileName(boardPath)}'.");
            }

            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            // Whether the report file exists decides the result; the exit code is not examined.
            if (!File.Exists(output))
            {
                return null;
            }

            using JsonDocument report = JsonDocument.Parse(await File.ReadAllTextAsync(output, cancellationToken).ConfigureAwait(false));
            // The full path is passed so Summarize can re-parse the board from disk.
            return Summarize(report.RootElement, boardPath, schematicPath, parity);
        }
        catch (Exception ex) when (ex is JsonException or System.ComponentModel.Win32Exception or IOException)
        {
            return null;
        }
        finally
        {
            // The report file is deleted on every path, including after a timeout.
            File.Delete(output);
        }
    }

    private static DrcSummary Summarize(JsonElement root, string boardPath, string schematicPath, bool parityRequested)
    {
        // Violations and unconnected items are pooled, so both count toward the error total and
        // the warning counts.
        List<KicadSchematicParityOccurrence> drc = [.. ReadOccurrences(root, "violations"), .. ReadOccurrences(root, "unconnected_items")];
        // Severity is compared case-insensitively. Only "error" and "warning" occurrences are
        // summarized, and any other severity is dropped.
        List<string> errors = [.. drc.Where(o => IsSeverity(o, "error")).Select(o => o.Describe())];
        // Warnings are counted per type, for example {"silk_overlap": 3}, and inserted in ordinal
        // key order.
        Dictionary<string, int> warnings = drc.Where(o => IsSeverity(o, "warning"))
            .GroupBy(o => o.Type, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        // Parity counts as run only if it was requested and the report carries a schematic_parity
        // array. Otherwise every parity field is zero or empty.
        bool parityRan = parityRequested && root.TryGetProperty("schematic_parity", out JsonElement parityArray)
            && parityArray.ValueKind == JsonValueKind.Array;
        if (!parityRan)
        {
            return new DrcSummary(errors.Count, errors, warnings, false, 0, 0, 0,
                new Dictionary<string, int>(StringComparer.Ordinal), [], []);
        }

        List<KicadSchematicParityOccurrence> occurrences = ReadOccurrences(root, "schematic_parity");
        // The policy needs both parsed models to explain occurrences, so the board and schematic
        // are read from disk again here.
        KicadSchematicParityResult result = KicadSchematicParityPolicy.Evaluate(
            KicadPcbParser.ParseFile(boardPath), KicadSchParser.ParseFile(schematicPath), occurrences);
        IReadOnlyList<KicadSchematicParityClassification> accepted = result.Accepted;
        IReadOnlyList<KicadSchematicParityClassification> unexplained = result.Unexplained;
        // Accepted occurrences are counted per reason name, using the enum's ToString.
        Dictionary<string, int> byReason = accepted
            .GroupBy(c => c.Reason.ToString(), StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        return new DrcSummary(
            errors.Count,
            errors,
            warnings,
            true,
            occurrences.Count,
            accepted.Count,
            unexplained.Count,
            byReason,
            [.. accepted.Select(c => $"{c.Reason}: {c.Occurrence.Describe()}")],
            [.. unexplained.Select(c => c.Occurrence.Describe())]);
    }

    private static bool IsSeverity(KicadSchematicParityOccurrence occurrence, string severity)
        => string.Equals(occurrence.Severity, severity, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing or non-array property yields an empty list rather than an error.
    /// </summary>
    private static List<KicadSchematicParityOccurrence> ReadOccurrences(JsonElement root, string property)
    {
        List<KicadSchematicParityOccurrence> occurrences = [];
        if (!root.TryGetProperty(property, out JsonElement array) || array.ValueKind != JsonValueKind.Array)
        {
            return occurrences;
        }

        foreach (JsonElement entry in array.EnumerateArray())
        {
            List<KicadSchematicParityItem> items = [];
            if (entry.TryGetProperty("items", out JsonElement itemArray) && itemArray.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in itemArray.EnumerateArray())
                {
                    // An absent or unparseable uuid becomes null instead of failing the whole
                    // report.
                    Guid? uuid = Guid.TryParse(Text(item, "uuid"), out Guid parsed) ? parsed : null;
                    items.Add(new KicadSchematicParityItem(Text(item, "description"), uuid));
                }
            }

            occurrences.Add(new KicadSchematicParityOccurrence(
                Text(entry, "type"), Text(entry, "severity"), Text(entry, "description"), items));
        }

        return occurrences;
    }

    /// <summary>
    /// A missing or non-string property reads as an empty string, so downstream descriptions never
    /// see null.
    /// </summary>
    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : string.Empty;
}
