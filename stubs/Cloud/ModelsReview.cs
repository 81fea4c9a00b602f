// Stand-in for the model's replies to the PCB quality-iteration loop (the loop-eval reviewer and its
// planner), which ask in plain prompts for a JSON reply. The reply is computed from the prompt by
// plain rules: a specialist reports each line of CURRENT WORST VIOLATIONS as a ReportOnly finding
// and an unrouted ratsnest as a RegenerateBoard error; the master planner deduplicates the
// SPECIALIST FINDINGS (by action and target, notes by text), keeps the actionable ones as agenda items (errors
// first) and puts ReportOnly/NoAction rationales into notes.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorlaVo.CloudStub;

public static partial class Models
{
    private const string LoopMarker = "automated PCB design quality-iteration loop";

    /// <summary>The reply text of a quality-loop review or planning prompt, or null for any other request.</summary>
    private static string? ReviewReply(JsonArray messages)
    {
        var prompt = Text(messages.LastOrDefault(message => (string?)message?["role"] == "user")?["content"]);
        if (!prompt.Contains(LoopMarker, StringComparison.Ordinal))
            return null;
        if (prompt.StartsWith("You are the master planner", StringComparison.Ordinal))
            return Agenda(prompt);
        if (!Regex.IsMatch(prompt, @"^You are the \w+ specialist", RegexOptions.None))
            return null;

        var findings = new JsonArray();
        var violations = Section(prompt, "CURRENT WORST VIOLATIONS:");
        foreach (var line in violations)
            findings.Add(Finding("warning", "", line.TrimStart('-', ' '), "ReportOnly", 0.5));
        if (Regex.Match(prompt, @"UNROUTED RATSNEST COUNT: (\d+)") is { Success: true } unrouted && int.Parse(unrouted.Groups[1].Value) > 0)
            findings.Add(Finding("error", "", $"{unrouted.Groups[1].Value} connection(s) are still unrouted on the board.", "RegenerateBoard", 0.7));
        return findings.ToJsonString();
    }

    private static JsonObject Finding(string severity, string region, string rationale, string action, double confidence) => new()
    {
        ["severity"] = severity, ["region"] = region, ["rationale"] = rationale, ["suggestedAction"] = action, ["confidence"] = confidence
    };

    /// <summary>The lines right under a heading, up to the first blank line.</summary>
    private static List<string> Section(string prompt, string heading)
    {
        var at = prompt.IndexOf(heading, StringComparison.Ordinal);
        if (at < 0) return [];
        return prompt[(at + heading.Length)..].Split('\n').Skip(1).Select(line => line.Trim())
            .TakeWhile(line => line.Length > 0).ToList();
    }

    private static string Agenda(string prompt)
    {
        const string heading = "SPECIALIST FINDINGS (JSON):";
        var at = prompt.IndexOf(heading, StringComparison.Ordinal);
        JsonArray findings = [];
        if (at >= 0)
        {
            var rest = prompt[(at + heading.Length)..].TrimStart();
            var end = rest.IndexOf("\n\n", StringComparison.Ordinal);
            try { findings = JsonNode.Parse(end < 0 ? rest : rest[..end]) as JsonArray ?? []; }
            catch (JsonException) { findings = []; }
        }
        string Field(JsonNode? node, string name) =>
            (node as JsonObject)?.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value?.ToString() ?? "";

        var items = new JsonArray();
        var notes = new JsonArray();
        var seen = new HashSet<(string, string)>();
        foreach (var finding in findings.OrderBy(f => Field(f, "severity").ToLowerInvariant() switch { "error" => 0, "warning" => 1, _ => 2 }))
        {
            var action = Field(finding, "suggestedAction");
            var target = Field(finding, "region");
            var rationale = Field(finding, "rationale");
            if (action is "" or "ReportOnly" or "NoAction")
            {
                if (seen.Add(("", rationale))) notes.Add(rationale);
                continue;
            }
            if (!seen.Add((action, target))) continue;
            items.Add(new JsonObject { ["action"] = action, ["target"] = target, ["rationale"] = rationale });
        }
        return new JsonObject { ["items"] = items, ["notes"] = notes }.ToJsonString();
    }
}
