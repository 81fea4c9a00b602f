/*
 * Splits a saved fix prompt into display parts. The text before the marker becomes the
 * instructions. The JSON after it yields the title, issue, advice and missing inputs, and is
 * re-serialized indented. Any message that is not a fix prompt, or any expected parse failure,
 * gives false.
 */
using System.Text.Json;

namespace TorlaVo.KiCad;

/// <summary>
/// The readable parts of a saved "Fix now" message: the app's instructions and the selected
/// issue data that follows the SELECTED ISSUE DATA marker (see ChecklistIssueFixPrompt).
/// </summary>
public sealed record CompanionFixPromptPresentation(
    string Title,
    string Issue,
    string Resolution,
    IReadOnlyList<string> MissingInputs,
    string Instructions,
    string IssueData)
{
    private const string Marker = "SELECTED ISSUE DATA:\n";

    /// <summary>False for any message that is not a fix prompt or whose issue data does not parse.</summary>
    public static bool TryCreate(string message, out CompanionFixPromptPresentation? presentation)
    {
        presentation = null;
        var marker = message.IndexOf(Marker, StringComparison.Ordinal);
        // Both the fixed opening sentence and the marker are required.
        if (!message.StartsWith("Fix only the selected checklist issue", StringComparison.Ordinal) || marker < 0) return false;
        try
        {
            // Everything after the marker must be one JSON value. Trailing text throws
            // JsonException, which gives false.
            using var document = JsonDocument.Parse(message[(marker + Marker.Length)..]);
            var root = document.RootElement;
            // Gives "" for a non-object element, a missing property or a non-string value. That
            // covers the default element used when resolution is absent.
            string Text(JsonElement element, string name) =>
                element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";
            // A missing issue throws KeyNotFoundException, and a non-object root throws
            // InvalidOperationException. Both give false.
            var issue = root.GetProperty("issue");
            var resolution = root.TryGetProperty("resolution", out var advice) ? advice : default;
            // Null items become "". A number item throws InvalidOperationException, which fails
            // the whole parse.
            var missing = root.TryGetProperty("missing_inputs", out var inputs) && inputs.ValueKind == JsonValueKind.Array
                ? inputs.EnumerateArray().Select(input => input.GetString() ?? "").ToArray()
                : [];
            // issue_index is zero-based: check "erc", index 2 and file "top.kicad_sch" give "Fix
            // erc issue 3 · top.kicad_sch".
            presentation = new(
                $"Fix {Text(root, "check_id")} issue {root.GetProperty("issue_index").GetInt32() + 1} · {Text(root, "design_file")}",
                string.Join(" · ", new[] { Text(issue, "severity"), Text(issue, "location"), Text(issue, "description") }.Where(part => part.Length > 0)),
                string.Join("\n", new[] { Text(resolution, "title"), Text(resolution, "explanation") }.Where(part => part.Length > 0)),
                missing,
                message[..marker].TrimEnd(),
                JsonSerializer.Serialize(root, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }
}
