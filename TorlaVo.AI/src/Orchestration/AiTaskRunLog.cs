/*
 * Builds a markdown session log for one AI task. Tool calls, failed tool calls, checkpoints and
 * findings go into one timestamped entry list guarded by a lock, and token usage goes into a
 * separate ledger. Each tool result first passes a cheap text check. Only then is it parsed as
 * JSON and walked recursively, collecting up to 20 short strings from arrays such as findings or
 * violations. ToMarkdown reads both stores along with a git diff and marks the finish time at the
 * moment it renders.
 */
using System.Globalization;
using System.Text;
using TorlaVo.AI.Models;
using TorlaVo.AI.Telemetry;
using TorlaVo.Git;

namespace TorlaVo.AI.Orchestration;

/// <summary>
/// A structured record of what one AI task actually did — the tools it ran (including failed
/// attempts), task-list checkpoints, and any error/warning findings harvested from tool results.
/// Rendered as a markdown session log.
/// </summary>
public sealed class AiTaskRunLog
{
    /// <summary>
    /// Guards _entries, because recording can happen while ToMarkdown enumerates the list.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Kept in recording order, and each markdown section lists its entries in that order.
    /// </summary>
    private readonly List<Entry> _entries = [];
    /// <summary>
    /// ToMarkdown reads its Calls to count model calls and total their tokens.
    /// </summary>
    private readonly TokenLedger _usage = new(long.MaxValue, 0d);

    /// <summary>
    /// Set at construction, so the rendered duration runs from creation to the ToMarkdown call.
    /// </summary>
    public DateTime StartedAtUtc { get; } = DateTime.UtcNow;
    public string? PermissionMode { get; set; }

    /// <summary>
    /// A failed call is stored under kind "tool-failed", so the Tools run section shows it with
    /// "(FAILED)" while keeping its place among the successful calls.
    /// </summary>
    public void RecordToolCall(string toolName, bool succeeded = true) =>
        Add(succeeded ? "tool" : "tool-failed", toolName);

    /// <summary>
    /// Records a completed tool call's outcome: the call itself plus any error/warning findings
    /// found in its JSON result — the PCB tool contract reports design problems as structured
    /// findings in a successful response, not as exceptions.
    /// </summary>
    public void RecordToolResult(ToolCallDetail detail)
    {
        ArgumentNullException.ThrowIfNull(detail);
        RecordToolCall(detail.FunctionName, detail.Succeeded);
        // Each finding is prefixed with the tool name. For example, a tool "run_drc" returning
        // {"violations":[{"severity":"error","message":"Clearance"}]} yields "run_drc: error —
        // Clearance".
        foreach (string finding in ExtractFindings(detail.Result))
            RecordFinding($"{detail.FunctionName}: {finding}");
    }

    public void RecordCheckpoint(string message) => Add("checkpoint", message);

    public void RecordFinding(string text) => Add("finding", text);

    public void RecordUsage(long promptTokens, long completionTokens)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(promptTokens);
        ArgumentOutOfRangeException.ThrowIfNegative(completionTokens);
        // The checked casts throw OverflowException when a count exceeds int.MaxValue. The counts
        // are wrapped in an LlmCallUsage with placeholder labels.
        RecordUsage(new LlmCallUsage("unknown", "coordinator", checked((int)promptTokens), checked((int)completionTokens), true, TimeSpan.Zero));
    }

    public void RecordUsage(LlmCallUsage usage)
    {
        ArgumentNullException.ThrowIfNull(usage);
        _usage.Record(usage);
    }

    /// <summary>
    /// Renders the log as a markdown document. Only entities that actually happened get a
    /// section — an empty log still yields a valid (if sparse) document.
    /// </summary>
    public string ToMarkdown(string taskId, string branchName, IReadOnlyList<GitDiffEntry> diff)
    {
        ArgumentNullException.ThrowIfNull(diff);

        // Taken at render time, so calling ToMarkdown again reports a longer duration.
        DateTime finishedUtc = DateTime.UtcNow;
        var sb = new StringBuilder();
        sb.AppendLine(CultureInfo.InvariantCulture,
            $"# AI task run log — {taskId}");
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture,
            $"- Started (UTC): {StartedAtUtc:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(CultureInfo.InvariantCulture,
            $"- Duration: {FormatDuration(finishedUtc - StartedAtUtc)}");
        // Header lines for the permission mode and the branch are omitted when their value is
        // null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(PermissionMode))
            sb.AppendLine(CultureInfo.InvariantCulture, $"- Permission mode: {PermissionMode}");
        if (!string.IsNullOrWhiteSpace(branchName))
            sb.AppendLine(CultureInfo.InvariantCulture, $"- Branch: {branchName}");

        IReadOnlyList<LlmCallUsage> calls = _usage.Calls;
        // The model-calls line appears only when some usage was recorded. Its totals are summed as
        // long values.
        if (calls.Count > 0)
        {
            long prompt = calls.Sum(c => c.InputTokens);
            long completion = calls.Sum(c => c.OutputTokens);
            // A single estimated call is enough to flag the whole total.
            bool anyEstimated = calls.Any(c => c.TokensAreEstimated);
            string estimateNote = anyEstimated ? " (includes estimates)" : string.Empty;
            sb.AppendLine(CultureInfo.InvariantCulture,
                $"- Model calls: {calls.Count} ({prompt} prompt + {completion} completion tokens){estimateNote}");
        }

        // All three sections filter _entries under the same lock that Add takes, so the list
        // cannot change while it is being enumerated.
        lock (_gate)
        {
            AppendSection(sb, "Tools run",
                e => e.Kind is "tool" or "tool-failed",
                e => e.Kind == "tool-failed" ? $"{e.Detail} (FAILED)" : e.Detail);
            AppendSection(sb, "Checkpoints",
                e => e.Kind == "checkpoint",
                e => e.Detail);
            AppendSection(sb, "Findings",
                e => e.Kind == "finding",
                e => e.Detail);
        }

        sb.AppendLine();
        sb.AppendLine("## Files changed");
        sb.AppendLine();
        // Unlike the other sections, Files changed is always emitted, showing "(none)" when the
        // diff is empty.
        if (diff.Count == 0)
        {
            sb.AppendLine("(none)");
        }
        else
        {
            foreach (GitDiffEntry change in diff)
                sb.AppendLine(CultureInfo.InvariantCulture,
                    $"- {change.ChangeType}: {change.FilePath}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Pulls human-readable error/warning messages out of a tool's JSON result, if it has any:
    /// PCB tool results carry <c>findings</c>/<c>violations</c> arrays of objects with
    /// <c>severity</c>/<c>message</c> (and similar) fields.
    /// </summary>
    private static List<string> ExtractFindings(string? result)
    {
        // Parsing is skipped, and no findings are returned, for blank results, results over
        // 256,000 characters, results with embedded data:image/ URIs, and results that contain
        // none of the finding key names.
        if (string.IsNullOrWhiteSpace(result) || result.Length > 256_000
            || result.Contains("data:image/", StringComparison.Ordinal)
            || !ContainsFindingKey(result))
            return [];
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(result);
            var findings = new List<string>();
            CollectFindings(doc.RootElement, findings);
            return findings;
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    // Cheap guard before parsing every tool result: only walk the JSON when it could possibly
    // carry findings, rather than paying a parse per tool call on multi-hundred-KB PCB results.
    private static bool ContainsFindingKey(string result) =>
        result.Contains("\"findings\"", StringComparison.OrdinalIgnoreCase)
        || result.Contains("\"violations\"", StringComparison.OrdinalIgnoreCase)
        || result.Contains("\"warnings\"", StringComparison.OrdinalIgnoreCase)
        || result.Contains("\"errors\"", StringComparison.OrdinalIgnoreCase)
        || result.Contains("\"blockingFindings\"", StringComparison.OrdinalIgnoreCase);

    private static void CollectFindings(
        System.Text.Json.JsonElement element, List<string> findings)
    {
        // Caps each tool result at 20 findings. The cap is checked on entry and after every add,
        // so the recursion unwinds early once it is reached.
        if (findings.Count >= 20)
            return;
        if (element.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (System.Text.Json.JsonElement item in element.EnumerateArray())
                CollectFindings(item, findings);
            return;
        }
        // Scalars outside a finding array carry nothing and are ignored.
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
            return;

        foreach (System.Text.Json.JsonProperty property in element.EnumerateObject())
        {
            // When a key matches and its value is an array, each item is formatted directly and
            // not searched further. When a key matches but its value is not an array, it falls
            // through to the ordinary recursion below.
            if (IsFindingCollection(property.Name))
            {
                if (property.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (System.Text.Json.JsonElement item in property.Value.EnumerateArray())
                    {
                        string? formatted = FormatFinding(item);
                        if (!string.IsNullOrWhiteSpace(formatted))
                            findings.Add(formatted);
                        if (findings.Count >= 20)
                            return;
                    }
                    continue;
                }
            }

            CollectFindings(property.Value, findings);
        }
    }

    /// <summary>
    /// Matches the same five names that ContainsFindingKey pre-checks, ignoring case. A name added
    /// here must also be added there, or results containing it are never parsed.
    /// </summary>
    private static bool IsFindingCollection(string name) =>
        name.Equals("findings", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("violations", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("warnings", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("errors", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("blockingFindings", StringComparison.OrdinalIgnoreCase);

    private static string? FormatFinding(System.Text.Json.JsonElement element)
    {
        // A plain string item becomes the finding after trimming and truncation.
        if (element.ValueKind == System.Text.Json.JsonValueKind.String)
            return Truncate(element.GetString(), 500);
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object)
            return null;

        // Values are joined in this fixed order regardless of the order in the JSON. For example,
        // {"message":"Short","severity":"error"} gives "error — Short". Distinct drops a value
        // repeated across fields, such as a title equal to the message.
        string[] preferred = ["severity", "code", "ruleId", "title", "message", "description", "detail", "reason"];
        var parts = new List<string>();
        foreach (string name in preferred)
        {
            string? value = TryGetStringProperty(element, name);
            if (!string.IsNullOrWhiteSpace(value))
                parts.Add(value);
        }

        if (parts.Count == 0)
            return null;
        return Truncate(string.Join(" — ", parts.Distinct(StringComparer.Ordinal)), 500);
    }

    /// <summary>
    /// Scans the object's properties ignoring case and returns the first matching one whose value
    /// is a string. Number or object values under that name are skipped.
    /// </summary>
    private static string? TryGetStringProperty(System.Text.Json.JsonElement element, string name)
    {
        foreach (System.Text.Json.JsonProperty property in element.EnumerateObject())
        {
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                property.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                return property.Value.GetString();
        }
        return null;
    }

    private static string? Truncate(string? text, int maxLength)
    {
        // Whitespace-only text becomes null, so callers can drop it.
        if (string.IsNullOrWhiteSpace(text))
            return null;
        string trimmed = text.Trim();
        // With maxLength 500, a long text keeps 499 characters plus "…", giving exactly 500
        // characters.
        return trimmed.Length <= maxLength ? trimmed : string.Concat(trimmed.AsSpan(0, maxLength - 1), "…");
    }

    private void Add(string kind, string detail)
    {
        // The timestamp is taken at recording time, under the same lock that ToMarkdown uses.
        lock (_gate)
            _entries.Add(new Entry(DateTime.UtcNow, kind, detail));
    }

    /// <summary>
    /// The caller must hold _gate. A section with no matching entries is omitted entirely, heading
    /// included.
    /// </summary>
    private void AppendSection(StringBuilder sb, string title, Func<Entry, bool> filter, Func<Entry, string> format)
    {
        List<Entry> selected = _entries.Where(filter).ToList();
        if (selected.Count == 0)
            return;
        sb.AppendLine();
        sb.AppendLine(CultureInfo.InvariantCulture, $"## {title}");
        sb.AppendLine();
        foreach (Entry e in selected)
            sb.AppendLine(CultureInfo.InvariantCulture, $"- {e.AtUtc:HH:mm:ss} {format(e)}");
    }

    private sealed record Entry(DateTime AtUtc, string Kind, string Detail);

    /// <summary>
    /// For example, 42.35 seconds renders as "42.3s", 125 seconds as "2m 5s", and 3725 seconds as
    /// "1h 2m 5s".
    /// </summary>
    private static string FormatDuration(TimeSpan span)
    {
        if (span.TotalSeconds < 60)
            return span.ToString(@"s\.f\s", CultureInfo.InvariantCulture);
        if (span.TotalMinutes < 60)
            return span.ToString(@"m\m\ s\s", CultureInfo.InvariantCulture);
        return span.ToString(@"h\h\ m\m\ s\s", CultureInfo.InvariantCulture);
    }
}
