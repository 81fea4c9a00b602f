/*
 * Turns a board-review rubric and a list of rendered views into a system prompt and user message
 * for a vision model, then turns the model's text reply back into a judgment. Build and Parse
 * share the rubric: Build lists each dimension id for the model to score, and Parse keeps scores
 * and findings only for those same ids. Parse runs the reply through ExtractJson, ReadScores, a
 * completeness check and ReadFindings. An empty extraction, a non-object root, a missing score or
 * a JsonException yields a disabled judgment rather than an exception.
 */
namespace TorlaVo.AI.Vision;

/// <summary>
/// Builds and parses the rendered-board review conversation. The model sees the attached board
/// renders while deterministic metrics (open connections / DRC counts) anchor its score: strict
/// JSON contract, a fixed repair vocabulary, clamped parsing.
/// </summary>
public static class BoardRenderReviewPrompt
{
    /// <summary>Repair vocabulary the reviewer may cite.</summary>
    public static IReadOnlyList<string> RepairVocabulary { get; } =
    [
        "reroute_net", "change_layer", "add_stitching_via", "widen_segment", "move_component",
        "add_via_array", "add_copper_pour", "fix_silkscreen", "add_testpoint", "none",
    ];

    /// <summary>Builds the system prompt and the rubric+render-request user message.</summary>
    public static (string SystemPrompt, string UserMessage) Build(
        IReadOnlyList<Core.DesignQuality.BoardReviewDimension> rubric, IReadOnlyList<BoardRenderView> views,
        BoardRenderAnchor? anchor = null)
    {
        ArgumentNullException.ThrowIfNull(rubric);
        ArgumentNullException.ThrowIfNull(views);

        // The vocabulary is written into the system prompt's repair field for the model to choose
        // from; ReadFindings copies whatever repair string comes back without comparing it to this
        // list.
        string vocab = string.Join(", ", RepairVocabulary);
        string system =
            "You are a senior PCB layout specialist reviewing a board for production readiness. Examine " +
            "the attached board renders and judge the layout against each listed BQ dimension. Score EVERY " +
            "dimension from 0 (unacceptable) to 100 (specialist grade) — never omit a dimension — and report " +
            "each concrete problem you can see as a structured finding. Respond with ONLY a JSON object (no " +
            "prose, no markdown) of this exact shape: " +
            "{\"dimensions\": {\"BQ01\": <0-100>, ...}, \"findings\": [{\"dimension\": \"<BQ id>\", " +
            "\"severity\": \"error|warning|info\", \"view\": \"<view id the issue is visible on>\", " +
            "\"refdes\": \"<component reference or empty>\", \"net\": \"<net name or empty>\", " +
            "\"location\": \"<approximate board location>\", \"issue\": \"<one-line issue>\", " +
            "\"repair\": \"<one of: " + vocab + ">\"}]}.";

        var sb = new System.Text.StringBuilder();
        sb.Append("Attached board views, in order:\n");
        // Views are numbered from 1 in list order, and the text tells the model the images arrive
        // in that order.
        for (int i = 0; i < views.Count; i++)
            sb.Append(System.FormattableString.Invariant($"{i + 1}. \"{views[i].ViewId}\": {views[i].Title}\n"));
        // Without an anchor, the message carries only the view list and the rubric, so the model
        // has only the renders to go on.
        if (anchor is not null)
        {
            // Invariant formatting keeps the one-decimal score culture-independent, so 87.34 is
            // written as "87.3" and never as "87,3".
            sb.Append(System.FormattableString.Invariant($"""

                DETERMINISTIC MEASUREMENTS (scope-limited tooling evidence):
                - open connections (airwires): {anchor.UnconnectedPads}
                - DRC error-severity violations: {anchor.OurDrcErrors}
                - kicad-cli DRC errors: {anchor.KicadCliErrorViolations}
                - profile-relative aggregate board quality advisory score: {anchor.Dqa1Overall:F1} / 100

                """));
            // This scope paragraph is sent only together with the measurements it qualifies.
            sb.Append("Authority and scope: open-connection and DRC counts are direct tooling measurements. " +
                      "The board quality score is a profile-relative aggregate advisory and evidence only; it " +
                      "does not approve or reject the board and cannot authorize production release. Do not copy " +
                      "that aggregate into per-dimension scores or use it instead of the render. A board with open " +
                      "connections or DRC errors is structurally worse than a clean one regardless of how spacious " +
                      "or tidy it looks, and the affected dimensions must reflect that. Generous whitespace is not " +
                      "a virtue by itself.\n");
        }
        sb.Append("\nJudge the board against these dimensions:\n");
        foreach (var d in rubric)
        {
            sb.Append("- ").Append(d.Id).Append(" (").Append(d.Title);
            // HARD is only a label in the prompt text; Parse scores non-compensable dimensions
            // exactly like the others.
            if (d.NonCompensable) sb.Append("; HARD, non-compensable");
            // A rubric entry becomes a line such as "- BQ01 (Title; HARD, non-compensable):
            // definition cue".
            sb.Append("): ").Append(d.Definition).Append(' ').Append(d.VisionCue).Append('\n');
        }
        return (system, sb.ToString());
    }

    /// <summary>
    /// Parses the model's JSON, clamping scores and tolerating prose/fences. A response that is not
    /// JSON or misses the contract returns a <b>disabled</b> judgment — a bad response never throws.
    /// </summary>
    public static BoardRenderReviewJudgment Parse(string? response, IReadOnlyList<Core.DesignQuality.BoardReviewDimension> rubric)
    {
        ArgumentNullException.ThrowIfNull(rubric);
        string json = ExtractJson(response);
        // An empty result covers a null or whitespace reply and text with no "{...}" span.
        if (json.Length == 0)
            return BoardRenderReviewJudgment.Disabled("unparseable render-review response: no JSON object found");

        // Ordinal matching means an id returned with different casing than the rubric's is ignored
        // and counts as missing.
        var known = new HashSet<string>(rubric.Select(d => d.Id), System.StringComparer.Ordinal);
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
                return BoardRenderReviewJudgment.Disabled("unparseable render-review response: root is not a JSON object");

            var scores = ReadScores(root, known);
            // A complete review must score EVERY dimension; otherwise the contract is violated and
            // the judgment is neither trusted nor partially applied as if it were complete.
            string[] missing = known.Where(id => !scores.ContainsKey(id)).OrderBy(id => id, System.StringComparer.Ordinal).ToArray();
            // With rubric ids BQ01, BQ02 and BQ03 and a reply that scores only BQ01 and BQ03, the
            // judgment is disabled with the reason "missing scores for BQ02".
            if (missing.Length > 0)
                return BoardRenderReviewJudgment.Disabled("render-review response is incomplete: missing scores for " + string.Join(", ", missing));

            // Findings are read only once every score is present; an absent or empty findings
            // array still gives an enabled judgment with no findings.
            var findings = ReadFindings(root, known);
            return new BoardRenderReviewJudgment(scores, findings, Enabled: true, DisabledReason: null);
        }
        catch (System.Text.Json.JsonException ex)
        {
            // Syntax errors inside the extracted span land here, including the case where stray
            // prose braces were swept into the span.
            return BoardRenderReviewJudgment.Disabled("unparseable render-review response: " + ex.Message);
        }
    }

    private static Dictionary<string, double> ReadScores(System.Text.Json.JsonElement root, HashSet<string> knownIds)
    {
        var scores = new Dictionary<string, double>(System.StringComparer.Ordinal);
        // A missing or non-object "dimensions" member returns no scores, which Parse then reports
        // as every rubric id missing.
        if (!root.TryGetProperty("dimensions", out var dims) || dims.ValueKind != System.Text.Json.JsonValueKind.Object)
            return scores;
        foreach (var prop in dims.EnumerateObject())
        {
            if (!knownIds.Contains(prop.Name)) continue;
            // A score given as a string such as "85" is skipped and so counts as missing. Numbers
            // are clamped, so 120 becomes 100 and -5 becomes 0. If an id appears twice, the later
            // value overwrites the earlier one.
            if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Number && prop.Value.TryGetDouble(out double v))
                scores[prop.Name] = System.Math.Clamp(v, 0d, 100d);
        }
        return scores;
    }

    private static List<BoardRenderFinding> ReadFindings(System.Text.Json.JsonElement root, HashSet<string> knownIds)
    {
        var findings = new List<BoardRenderFinding>();
        if (!root.TryGetProperty("findings", out var arr) || arr.ValueKind != System.Text.Json.JsonValueKind.Array)
            return findings;
        foreach (var item in arr.EnumerateArray())
        {
            // Non-object array items are skipped silently instead of disabling the whole judgment.
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
            var dim = ReadString(item, "dimension");
            if (!knownIds.Contains(dim)) continue; // orphan/unknown dimension → discarded, not invented
            // Absent or non-string fields become empty strings, and severity is kept as written
            // without checking it against error, warning or info.
            findings.Add(new BoardRenderFinding(
                Dimension: dim,
                Severity: ReadString(item, "severity"),
                View: ReadString(item, "view"),
                RefDes: ReadString(item, "refdes"),
                Net: ReadString(item, "net"),
                Location: ReadString(item, "location"),
                Issue: ReadString(item, "issue"),
                SuggestedRepair: ReadString(item, "repair")));
        }
        return findings;
    }

    /// <summary>Pulls the JSON object out of a response that may have prose or fences around it.</summary>
    private static string ExtractJson(string? response)
    {
        if (string.IsNullOrWhiteSpace(response)) return string.Empty;
        var text = response.Trim();

        // Strip a ``` fence if present (```json ... ``` or ``` ... ```).
        int fence = text.IndexOf("```", System.StringComparison.Ordinal);
        // With only one fence marker, LastIndexOf finds that same marker, so fenceEnd equals fence
        // and the text is left as is.
        if (fence >= 0)
        {
            int fenceEnd = text.LastIndexOf("```", System.StringComparison.Ordinal);
            if (fenceEnd > fence)
            {
                // For "```json\n{...}\n```", this keeps "json\n{...}\n", and the tag line is then
                // removed below.
                text = text.Substring(fence + 3, fenceEnd - fence - 3);
                // Drop a leading language tag line (e.g. "json").
                int nl = text.IndexOf('\n', System.StringComparison.Ordinal);
                if (nl >= 0)
                {
                    var firstLine = text.Substring(0, nl).Trim();
                    // Only a first line of letters and digits is treated as a tag. A first line
                    // holding JSON, such as "{", is kept; any other leftover prefix is passed over
                    // by the brace search below.
                    if (firstLine.Length > 0 && firstLine.All(char.IsLetterOrDigit))
                        text = text.Substring(nl + 1);
                }
            }
        }

        int open = text.IndexOf('{', System.StringComparison.Ordinal);
        int close = text.LastIndexOf('}');
        // The span runs from the first "{" to the last "}", so trailing prose after the object is
        // cut off, while prose braces before it end up inside the span.
        return (open < 0 || close <= open) ? string.Empty : text.Substring(open, close - open + 1);
    }

    private static string ReadString(System.Text.Json.JsonElement parent, string property)
    {
        // Numbers, booleans, null and absent properties all read as an empty string.
        if (parent.TryGetProperty(property, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String)
            return p.GetString() ?? string.Empty;
        return string.Empty;
    }
}
