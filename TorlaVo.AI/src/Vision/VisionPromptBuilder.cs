using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using TorlaVo.Core.DesignQuality;

namespace TorlaVo.AI.Vision;

/// <summary>
/// Builds the vision review prompt (system + user text) from the rubric and parses the LLM's JSON
/// response into a <see cref="SchematicVisionReport"/>. Parsing never throws on garbage input — an
/// unparseable response degrades to a disabled report so a flaky vision call can't fail a review.
/// </summary>
public static class VisionPromptBuilder
{
    /// <summary>
    /// Builds the system and user prompt strings sent with the schematic image, enumerating each
    /// principle's <see cref="LayoutPrinciple.VisionCue"/> and demanding JSON-only output so the reply
    /// round-trips through <see cref="Parse"/>.
    /// </summary>
    public static (string System, string User) Build(IReadOnlyList<LayoutPrinciple> rubric)
    {
        ArgumentNullException.ThrowIfNull(rubric);

        const string SystemPrompt =
            "You are a meticulous schematic-layout reviewer. Examine the attached schematic image and judge it against the listed layout principles. " +
            "Score each principle and the sheet overall from 0 (worst) to 100 (best). When you cite a problem, name the component reference (e.g. \"R5\") " +
            "or a short area description in the \"region\" field. " +
            JsonShapeInstruction;

        // The system prompt ends with the shared JSON contract, so Parse can read replies to both
        // the schematic and board prompts.
        return (SystemPrompt, BuildUserPrompt(rubric, "Review the schematic against these layout principles:"));
    }

    /// <summary>
    /// Mirrors <see cref="Build"/> for a board image: same output contract (principle ids, JSON shape)
    /// so a deterministic board principle round-trips through the reused <see cref="Parse"/>.
    /// </summary>
    public static (string System, string User) BuildForBoard(IReadOnlyList<LayoutPrinciple> rubric)
    {
        ArgumentNullException.ThrowIfNull(rubric);

        const string SystemPrompt =
            "You are a meticulous PCB-layout reviewer. Examine the attached board image (front view, fitted to the board outline) and judge it against the listed layout principles. " +
            "Score each principle and the board overall from 0 (worst) to 100 (best). When you cite a problem, name the component reference (e.g. \"U3\") " +
            "or a short area description in the \"region\" field. " +
            JsonShapeInstruction;

        return (SystemPrompt, BuildUserPrompt(rubric, "Review the board against these layout principles:"));
    }

    private static string BuildUserPrompt(IReadOnlyList<LayoutPrinciple> rubric, string intro)
    {
        var user = new StringBuilder();
        user.Append(intro);
        user.Append('\n');
        // Each principle becomes one line, "- id (title): cue". The ids listed here are the only
        // ones Parse will keep, so the same rubric must be passed to both.
        foreach (var principle in rubric)
        {
            user.Append("- ")
                .Append(principle.Id)
                .Append(" (")
                .Append(principle.Title)
                .Append("): ")
                .Append(principle.VisionCue)
                .Append('\n');
        }
        return user.ToString();
    }

    // The output contract shared by both prompts: the parser only accepts this exact JSON shape.
    private const string JsonShapeInstruction =
        "Respond with ONLY a JSON object (no prose, no markdown) of this exact shape: " +
        "{\"overall\": <0-100>, \"principles\": {\"<principle_id>\": <0-100>, ...}, " +
        "\"issues\": [{\"principle\": \"<principle_id>\", \"severity\": \"error|warning|info\", \"region\": \"<refdes or area>\", \"suggestion\": \"<fix>\"}]}.";

    /// <summary>
    /// Returns the parsed report, or a disabled report (with a reason) if the response is empty,
    /// isn't valid JSON, or lacks the expected root-object shape. Issues citing a principle id not in
    /// <paramref name="rubric"/> are dropped rather than trusted.
    /// </summary>
    public static SchematicVisionReport Parse(string response, IReadOnlyList<LayoutPrinciple> rubric)
    {
        ArgumentNullException.ThrowIfNull(rubric);

        var json = ExtractJson(response);
        // An empty or whitespace response, or one with no "{...}" span, becomes a disabled report
        // without calling the JSON parser.
        if (json.Length == 0)
        {
            return SchematicVisionReport.Disabled("unparseable vision response: no JSON object found");
        }

        // Ids are compared ordinally and are case-sensitive, so a reply id that differs only in
        // case is dropped.
        var knownIds = new HashSet<string>(rubric.Select(p => p.Id), StringComparer.Ordinal);

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return SchematicVisionReport.Disabled("unparseable vision response: root is not a JSON object");
            }

            // A missing or non-numeric "overall" reads as 0, which cannot be told apart from a
            // real score of 0.
            var overall = ReadDouble(root, "overall");
            var perPrinciple = ReadPrinciples(root, knownIds);
            var issues = ReadIssues(root, knownIds);

            return new SchematicVisionReport(overall, perPrinciple, issues, Enabled: true, DisabledReason: null);
        }
        catch (JsonException ex)
        {
            return SchematicVisionReport.Disabled("unparseable vision response: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the parsed board report, or a disabled board report. Implemented by parsing via
    /// <see cref="Parse"/> and re-wrapping the result, which works because the JSON contract and
    /// parse behavior are identical to the schematic path.
    /// </summary>
    public static BoardVisionReport ParseForBoard(string response, IReadOnlyList<LayoutPrinciple> rubric)
    {
        // The board path has no null check of its own; Parse performs it on the rubric.
        var schematicReport = Parse(response, rubric);
        return new BoardVisionReport(
            schematicReport.OverallScore,
            schematicReport.PerPrincipleScores,
            schematicReport.Issues,
            schematicReport.Enabled,
            schematicReport.DisabledReason);
    }

    /// <summary>
    /// Extracts the JSON object from a (possibly fenced or prose-wrapped) response. Prefers the body
    /// of a markdown code fence when one is present; otherwise falls back to the outermost balanced
    /// <c>{...}</c> span. Returns empty when no object span can be found.
    /// </summary>
    private static string ExtractJson(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return string.Empty;
        }

        var text = response.Trim();

        // LLMs often wrap JSON in a markdown fence; prefer that body when present. No Regex is
        // pulled in here, so this is a hand-parse of the first fenced block: take the text after the
        // opening fence's newline (dropping the optional "json" language tag) up to the closing fence.
        var fenceStart = text.IndexOf("```", StringComparison.Ordinal);
        if (fenceStart >= 0)
        {
            // The span runs from the first fence to the last one, so several fenced blocks merge
            // into a single span; the brace search below then trims it.
            var fenceEnd = text.LastIndexOf("```", StringComparison.Ordinal);
            // A lone opening fence with no closing fence leaves the text untouched, and the brace
            // search runs on the whole response.
            if (fenceEnd >= fenceStart + 3)
            {
                text = text.Substring(fenceStart + 3, fenceEnd - fenceStart - 3);
                var newline = text.IndexOf('\n');
                if (newline >= 0)
                {
                    // Drop an optional language tag line (e.g. "json") that ends right at the newline.
                    var firstLine = text.Substring(0, newline).Trim();
                    // The first line is dropped only if it is made entirely of letters or digits.
                    // A first line that already holds "{" is kept, so JSON placed right after the
                    // fence survives.
                    if (firstLine.Length > 0
                        && firstLine.All(char.IsLetterOrDigit))
                    {
                        text = text.Substring(newline + 1);
                    }
                }
            }
        }

        var open = text.IndexOf('{');
        var close = text.LastIndexOf('}');
        // Taking the first "{" and the last "}" spans the outermost object, but prose braces
        // around it get included too; JsonDocument.Parse then rejects them and the report is
        // disabled.
        if (open < 0 || close <= open)
        {
            return string.Empty;
        }

        return text.Substring(open, close - open + 1);
    }

    private static double ReadDouble(JsonElement parent, string property)
    {
        return parent.TryGetProperty(property, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetDouble(out var value)
            ? value
            : 0d;
    }

    private static Dictionary<string, double> ReadPrinciples(JsonElement root, HashSet<string> knownIds)
    {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        // A missing or non-object "principles" gives an empty score map, not a failure.
        if (!root.TryGetProperty("principles", out var principles) || principles.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        foreach (var property in principles.EnumerateObject())
        {
            if (!knownIds.Contains(property.Name))
            {
                continue;
            }

            if (property.Value.ValueKind == JsonValueKind.Number
                && property.Value.TryGetDouble(out var score))
            {
                // Scores for unknown ids and non-numeric scores are skipped. If an id appears
                // twice, the later value wins.
                result[property.Name] = score;
            }
        }

        return result;
    }

    private static List<VisionIssue> ReadIssues(JsonElement root, HashSet<string> knownIds)
    {
        var issues = new List<VisionIssue>();
        if (!root.TryGetProperty("issues", out var issuesElement) || issuesElement.ValueKind != JsonValueKind.Array)
        {
            return issues;
        }

        foreach (var element in issuesElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var principle = ReadString(element, "principle");
            // A missing or non-string "principle" reads as empty, and the issue is dropped unless
            // the rubric contains an empty id.
            if (!knownIds.Contains(principle))
            {
                continue;
            }

            issues.Add(new VisionIssue(
                principle,
                ReadString(element, "severity"),
                ReadString(element, "region"),
                ReadString(element, "suggestion")));
        }

        return issues;
    }

    private static string ReadString(JsonElement parent, string property)
    {
        // Missing or non-string values become empty strings, so VisionIssue fields are never null.
        return parent.TryGetProperty(property, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : string.Empty;
    }
}
