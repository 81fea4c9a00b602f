using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorlaVo.KiCad.Core;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Runs the installed KiCad's own checks (kicad-cli ERC, and PCB DRC with schematic parity) on a
/// task's closed, saved project. Only fixed arguments are passed: no zone refill and no save. The
/// JSON reports stay in a private directory under the task store and are named by handle. A check
/// that could not run or finish is reported as such and never counts as passed, nor does a run
/// during which the saved inputs changed.
/// </summary>
public sealed class CompanionNativeVerifier
{
  private static readonly Version MinimumVersion = new(10, 0, 4);
  private static readonly TimeSpan CheckTimeout = TimeSpan.FromMinutes(5);
  private const int MaximumOutputCharacters = 16_384;
  private const int MaximumFindings = 200;
  private const int MaximumItems = 20;
  private const string ScopeNote = "Native KiCad ERC and DRC with schematic parity over the saved files, using the project's own rule settings, "
    + "severities and exclusions. Ignored checks are listed. Zones are not refilled. A pass is not fabrication approval.";
  private static readonly string[] InputExtensions = [".kicad_pro", ".kicad_sch", ".kicad_pcb", ".kicad_dru"];

  private readonly CompanionTaskStore _tasks;

  public CompanionNativeVerifier(CompanionTaskStore tasks) => _tasks = tasks ?? throw new ArgumentNullException(nameof(tasks));

  public async Task<CompanionNativeVerification> VerifyAsync(CompanionTaskRecord task, CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(task);
    var runId = Guid.NewGuid();
    if (task.ProjectPath is not { } project)
      return Outcome(runId, "blocked", "", [], [], "This task has no saved KiCad project to verify.");
    var schematic = Path.ChangeExtension(project, ".kicad_sch");
    var board = Path.ChangeExtension(project, ".kicad_pcb");
    var inputs = await HashInputsAsync(task.WorkspacePath, Path.GetDirectoryName(project)!, cancellationToken).ConfigureAwait(false);
    if (!File.Exists(schematic) || !File.Exists(board))
      return Outcome(runId, "blocked", "", [], inputs, "Native verification needs both the saved root schematic and the saved PCB.");
    try
    {
      CompanionSavedFileGuard.EnsureClosed(task, schematic);
      CompanionSavedFileGuard.EnsureClosed(task, board);
    }
    catch (PluginException exception)
    {
      return Outcome(runId, "blocked", "", [], inputs, exception.Message);
    }
    if (FindCli() is not { } cli)
      return Outcome(runId, "unavailable", "", [], inputs, "kicad-cli was not found. Install KiCad 10.0.4 or later to run native verification.");
    var versionRun = await RunAsync(cli, ["version"], Path.GetDirectoryName(project)!, cancellationToken).ConfigureAwait(false);
    var versionText = versionRun.Output.Trim();
    var match = System.Text.RegularExpressions.Regex.Match(versionText, @"\d+\.\d+\.\d+");
    if (versionRun.ExitCode != 0 || !match.Success || Version.Parse(match.Value) < MinimumVersion)
      return Outcome(runId, "unavailable", versionText, [], inputs,
        $"Native verification needs KiCad {MinimumVersion} or later; the installed kicad-cli reported '{versionText}'.");

    var reports = Path.Combine(_tasks.RootDirectory, "native-reports", runId.ToString("N"));
    Directory.CreateDirectory(reports);
    var erc = await CheckAsync(cli, "erc", ["sch", "erc", "--format", "json", "--severity-all", "--units", "mm"], schematic, reports, runId, cancellationToken).ConfigureAwait(false);
    var drc = await CheckAsync(cli, "drc", ["pcb", "drc", "--format", "json", "--schematic-parity", "--severity-all", "--units", "mm"], board, reports, runId, cancellationToken).ConfigureAwait(false);
    var after = await HashInputsAsync(task.WorkspacePath, Path.GetDirectoryName(project)!, cancellationToken).ConfigureAwait(false);
    bool stable = after.SequenceEqual(inputs);
    CompanionNativeCheck[] checks = [erc, drc];
    string status = !stable || checks.Any(check => check.Status is not ("passed" or "failed")) ? "incomplete"
      : checks.All(check => check.Status == "passed") ? "passed" : "failed";
    string message = status switch
    {
      "passed" => "KiCad ERC and DRC with schematic parity found no unexcluded errors, unconnected items or parity differences.",
      "failed" => $"KiCad reported {checks.Sum(check => check.ErrorCount)} unexcluded error(s), among them {checks.Sum(check => check.UnconnectedCount)} unconnected item(s) and {checks.Sum(check => check.ParityCount)} parity difference(s).",
      _ when !stable => "The saved inputs changed while KiCad was checking them; the results do not describe one saved state. Run verification again.",
      _ => "A native check did not complete: " + string.Join("; ", checks.Where(check => check.Status is not ("passed" or "failed")).Select(check => $"{check.Check} {check.Status}"))
    };
    var verification = new CompanionNativeVerification(runId, status, status == "passed", stable, versionText, checks, inputs, message, ScopeNote);
    var summary = Path.Combine(reports, "summary.json");
    await File.WriteAllTextAsync(summary, JsonSerializer.Serialize(verification, JsonSerializerOptions.Web), cancellationToken).ConfigureAwait(false);
    verification.SummaryHandle = Handle(runId, "summary");
    return verification;
  }

  private static CompanionNativeVerification Outcome(Guid runId, string status, string version,
    IReadOnlyList<CompanionNativeCheck> checks, IReadOnlyList<CompanionNativeInput> inputs, string message) =>
    new(runId, status, false, false, version, checks, inputs, message, ScopeNote);

  private static string Handle(Guid runId, string name) => $"native:{runId:N}/{name}";

  private static async Task<CompanionNativeCheck> CheckAsync(string cli, string check, string[] arguments, string input,
    string reports, Guid runId, CancellationToken cancellationToken)
  {
    var output = Path.Combine(reports, check + ".json");
    var run = await RunAsync(cli, [.. arguments, "--output", output, input], Path.GetDirectoryName(input)!, cancellationToken).ConfigureAwait(false);
    var handle = Handle(runId, check);
    if (run.TimedOut || !File.Exists(output))
      return new CompanionNativeCheck(check, run.TimedOut ? "timed_out" : "incomplete", run.ExitCode, 0, 0, 0, 0, 0, 0, [], [], handle);
    try
    {
      using var document = JsonDocument.Parse(await File.ReadAllBytesAsync(output, cancellationToken).ConfigureAwait(false));
      var root = document.RootElement;
      var findings = new List<CompanionNativeFinding>();
      // ERC groups its violations by sheet; DRC lists violations, unconnected items and parity
      // differences at the top level.
      if (root.TryGetProperty("sheets", out var sheets))
        foreach (var sheet in sheets.EnumerateArray())
          Read(sheet, "violations", Text(sheet, "uuid_path"), findings);
      foreach (var category in new[] { "violations", "unconnected_items", "schematic_parity" })
        Read(root, category, "", findings);
      var active = findings.Where(finding => !finding.Excluded).ToArray();
      int errors = active.Count(finding => finding.Severity == "error");
      int unconnected = active.Count(finding => finding.Category == "unconnected_items");
      int parity = active.Count(finding => finding.Category == "schematic_parity");
      var ignored = root.TryGetProperty("ignored_checks", out var ignoredChecks)
        ? ignoredChecks.EnumerateArray().Select(item => Text(item, "key")).Where(key => key.Length > 0).ToArray() : [];
      return new CompanionNativeCheck(check, errors + unconnected + parity == 0 ? "passed" : "failed", run.ExitCode, errors,
        active.Count(finding => finding.Severity == "warning"), findings.Count(finding => finding.Excluded), unconnected, parity,
        findings.Count, findings.Take(MaximumFindings).ToArray(), ignored, handle);
    }
    catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException)
    {
      return new CompanionNativeCheck(check, "incomplete", run.ExitCode, 0, 0, 0, 0, 0, 0, [], [], handle);
    }
  }

  private static void Read(JsonElement parent, string category, string sheetUuidPath, List<CompanionNativeFinding> findings)
  {
    if (!parent.TryGetProperty(category, out var entries)) return;
    foreach (var entry in entries.EnumerateArray())
    {
      var items = entry.TryGetProperty("items", out var list) ? list.EnumerateArray().ToArray() : [];
      findings.Add(new CompanionNativeFinding(Text(entry, "type"), Text(entry, "severity"), Text(entry, "description"),
        entry.TryGetProperty("excluded", out var excluded) && excluded.ValueKind == JsonValueKind.True, sheetUuidPath,
        items.Take(MaximumItems).Select(item => new CompanionNativeItem(Text(item, "uuid"), Text(item, "description"),
          item.TryGetProperty("pos", out var pos) ? pos.GetProperty("x").GetDouble() : 0,
          item.TryGetProperty("pos", out pos) ? pos.GetProperty("y").GetDouble() : 0)).ToArray(),
        items.Length) { Category = category });
    }
  }

  private static string Text(JsonElement element, string name) =>
    element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

  /// <summary>The saved design files of the project folder (hidden folders skipped), with their SHA-256.</summary>
  private static async Task<IReadOnlyList<CompanionNativeInput>> HashInputsAsync(string workspace, string directory, CancellationToken cancellationToken)
  {
    var inputs = new List<CompanionNativeInput>();
    foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
      .Where(file => InputExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
      .Where(file => !Path.GetRelativePath(directory, file).Split(Path.DirectorySeparatorChar).Any(part => part.StartsWith('.')))
      .Order(StringComparer.Ordinal))
    {
      var bytes = await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false);
      inputs.Add(new CompanionNativeInput(Path.GetRelativePath(workspace, file).Replace('\\', '/'), Convert.ToHexStringLower(SHA256.HashData(bytes))));
    }
    return inputs;
  }

  private static string? FindCli()
  {
    var name = OperatingSystem.IsWindows() ? "kicad-cli.exe" : "kicad-cli";
    return (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
      .Select(directory => Path.Combine(directory, name)).FirstOrDefault(File.Exists);
  }

  private static async Task<NativeCliResult> RunAsync(string cli, IReadOnlyList<string> arguments, string directory, CancellationToken cancellationToken)
  {
    var start = new ProcessStartInfo(cli) { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
    foreach (var argument in arguments) start.ArgumentList.Add(argument);
    using var process = Process.Start(start) ?? throw new PluginException("kicad-cli could not be started.");
    var output = new StringBuilder();
    bool limited = false;
    void Append(object _, DataReceivedEventArgs line)
    {
      if (line.Data is null) return;
      lock (output)
      {
        if (output.Length + line.Data.Length + 1 > MaximumOutputCharacters) { limited = true; return; }
        output.AppendLine(line.Data);
      }
    }
    process.OutputDataReceived += Append;
    process.ErrorDataReceived += Append;
    process.BeginOutputReadLine();
    process.BeginErrorReadLine();
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
    timeout.CancelAfter(CheckTimeout);
    try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
    catch (OperationCanceledException)
    {
      process.Kill(entireProcessTree: true);
      cancellationToken.ThrowIfCancellationRequested();
      lock (output) return new NativeCliResult(null, output.ToString(), TimedOut: true, OutputLimited: limited);
    }
    process.WaitForExit();
    lock (output) return new NativeCliResult(process.ExitCode, output.ToString(), OutputLimited: limited);
  }
}
