/*
 * Replays scenarios one at a time in ordinal Id order through ScriptedSessionReplay, scores each
 * replay into a per-scenario result, and folds those results into one aggregate of counts and
 * rounded rates. Score reads only the replay's turns, tool calls and raw tool results. It hands
 * numeric-claim checking to TranscriptNumericAudit and takes the topology token from the first
 * recommend_topology result. SerializeJson and RenderTable are two views of a finished report:
 * indented camelCase JSON, and a fixed-width table in invariant culture.
 */
namespace TorlaVo.AI.Specialists;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

// THE CI HARNESS. Replays each scenario offline against the given specialist and plugin host,
// scores it, and reduces the suite to one `SpecialistEvalReport`. No CLI here — the CLI is a thin
// verb over `RunAsync`. Every value is taken from the persisted tool result.
public static class SpecialistEvalRunner {
    /// <summary>
    /// Stamped into every report built by RunAsync.
    /// </summary>
    public const string Version = "v1";

    // Design tools whose call marks a scenario as having produced a design.
    static readonly string[] s_designTools = ["recommend_topology", "insert_rail_block"];

    // Explicit grounding marker: an assumption is surfaced via its name, never blanket phrasing;
    // the report counts turns whose reply mentions "assum*".
    static readonly Regex s_assumptionMarker = new("\\bassum",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    static readonly JsonSerializerOptions s_reportJson = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public static async Task<SpecialistEvalReport> RunAsync(
        SpecialistDefinition definition, Func<IReadOnlyList<object>> pluginFactory, IReadOnlyList<EvalScenario> scenarios, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(pluginFactory);
        ArgumentNullException.ThrowIfNull(scenarios);
        // The ordinal sort by Id keeps report order independent of input order and of culture.
        // OrderBy is stable, so scenarios with duplicate Ids keep their input order.
        var ordered = scenarios.OrderBy(static s => s.Id, StringComparer.Ordinal).ToList();
        var results = new List<SpecialistEvalScenarioResult>(ordered.Count);
        // Each replay is awaited before the next one starts. An exception or a cancellation ends
        // the run with no partial report.
        foreach (var scenario in ordered) {
            var replay = await ScriptedSessionReplay.RunAsync(
                definition, pluginFactory, scenario.Script, cancellationToken).ConfigureAwait(false);
            results.Add(Score(scenario.Id, replay));
        }
        return new SpecialistEvalReport(Version, definition.Id, Aggregate(results), results);
    }

    static SpecialistEvalScenarioResult Score(string id, ReplayResult replay) {
        // Counts turns, not calls: turns with 2, 0 and 1 calls give 2.
        int toolInvokingTurns = replay.Turns.Count(static t => t.ToolCalls.Count > 0);
        var calls = replay.Turns.SelectMany(static t => t.ToolCalls).ToList();
        bool producedDesign = calls.Any(static c => Array.IndexOf(
            s_designTools, c.Tool) >= 0);
        // Each turn's expected tools must appear among that same turn's calls, matched by ordinal
        // name; a matching call in another turn does not count. A turn with no expected tools
        // passes, so a scenario that expects nothing passes this check.
        bool allExpectedCalled = replay.Turns.All(static t => t.ExpectedTools.All(e => t.ToolCalls.Any(c => string.Equals(c.Tool, e, StringComparison.Ordinal))));
        // The audit pairs each turn's reply with the raw results of that turn's calls only.
        var audit = TranscriptNumericAudit.Audit(replay.Turns.Select(static t => new TranscriptNumericAudit.AuditTurn(t.Reply, t.ToolCalls.Select(static c => c.Result).ToList())).ToList());
        // Counts matching turns, not matches: a reply that says "assume" three times adds one.
        int assumptions = replay.Turns.Count(static t => s_assumptionMarker.IsMatch(t.Reply));
        return new(id, replay.Turns.Count, toolInvokingTurns, producedDesign, ReadRecommendedTopology(calls), allExpectedCalled, replay.EndedCleanly, audit.AllClaims.Count, audit.UncitedClaims.Count, replay.TokensSpent, assumptions, audit.EchoOnlyCitedClaims);
    }

    // The structured `recommended` token from the first recommend_topology result — never a
    // parse of the model's prose.
    static string? ReadRecommendedTopology(IReadOnlyList<ReplayToolCall> calls) {
        // Only the first recommend_topology call is read; later ones are ignored.
        var recommend = calls.FirstOrDefault(static c => string.Equals(c.Tool, "recommend_topology", StringComparison.Ordinal));
        if (recommend is null) {
            return null;
        }
        // Malformed JSON, a missing "recommended" property or a non-string value all give null, so
        // scoring never fails on a bad result.
        try {
            using var doc = JsonDocument.Parse(recommend.Result);
            return doc.RootElement.TryGetProperty("recommended", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        } catch (JsonException) {
            return null;
        }
    }

    static SpecialistEvalAggregate Aggregate(List<SpecialistEvalScenarioResult> results) {
        int total = results.Count;
        // A scenario passes only when the replay ended cleanly and its assertions flag is true.
        int passed = results.Count(static r => r.EndedCleanly && r.AssertionsPassed);
        var designAttempted = results.Where(static r => r.ProducedDesign).ToList();
        int numericClaims = results.Sum(static r => r.NumericClaims);
        int uncited = results.Sum(static r => r.UncitedNumericClaims);
        int echoOnly = results.Sum(static r => r.EchoOnlyCitedClaims);
        long tokens = results.Sum(static r => r.TokensSpent);
        // Averaged over design-producing scenarios only. Two such scenarios with 3 and 4
        // tool-invoking turns give 3.5. Scenarios without a design are left out here and counted
        // as refusals below.
        double attemptsPerBlock = designAttempted.Count == 0 ? 0.0 : (double)designAttempted.Sum(static r => r.ToolInvokingTurns) / designAttempted.Count;
        // Both claim rates divide by the summed claim count, and zero claims gives 0.0 rather than
        // NaN.
        double uncitedRate = numericClaims == 0 ? 0.0 : (double)uncited / numericClaims;
        double echoOnlyRate = numericClaims == 0 ? 0.0 : (double)echoOnly / numericClaims;
        double meanTokens = total == 0 ? 0.0 : (double)tokens / total;
        return new(
            total, Round4(total == 0 ? 0.0 : (double)passed / total),
            Round4(attemptsPerBlock), total - designAttempted.Count,
            Round4(uncitedRate), numericClaims, uncited,
            Math.Round(meanTokens, 2, MidpointRounding.ToEven), tokens,
            results.Sum(static r => r.AssumptionsSurfaced), echoOnly, Round4(echoOnlyRate));
    }

    /// <summary>
    /// Four decimals with banker's rounding keeps the report values stable; mean tokens use two
    /// decimals instead.
    /// </summary>
    static double Round4(double value) => Math.Round(value, 4, MidpointRounding.ToEven);

    public static string SerializeJson(SpecialistEvalReport report) {
        ArgumentNullException.ThrowIfNull(report);
        return JsonSerializer.Serialize(report, s_reportJson);
    }

    // Human-readable table — not a parse target; the JSON report is.
    public static string RenderTable(SpecialistEvalReport report) {
        ArgumentNullException.ThrowIfNull(report);
        var culture = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append(culture, $"** Specialist Eval — {report.SpecialistId} **").AppendLine().AppendLine();
        // The header and each row share one format string, so the columns line up. The widths plus
        // eight separating spaces total 92, which matches the dash rules.
        sb.AppendLine(string.Format(culture, "{0,-28} {1,5} {2,8} {3,6} {4,7} {5,7} {6,11} {7,-8} {8,4}",
            "Scenario", "Turns", "Attempts", "Claims", "Uncited", "Tokens", "Assumptions", "Design", "Pass"));
        sb.AppendLine(new string('-', 92));
        foreach (var r in report.Scenarios) {
            // "refused" means no design tool was called; "yes" means a design was produced but no
            // topology token could be read.
            string design = !r.ProducedDesign ? "refused" : r.RecommendedTopology ?? "yes";
            string pass = r.EndedCleanly && r.AssertionsPassed ? "yes" : "NO";
            sb.AppendLine(string.Format(culture, "{0,-28} {1,5} {2,8} {3,6} {4,7} {5,7} {6,11} {7,-8} {8,4}",
                Truncate(r.Id, 28), r.Turns, r.ToolInvokingTurns, r.NumericClaims, r.UncitedNumericClaims, r.TokensSpent,
                r.AssumptionsSurfaced, Truncate(design, 8), pass));
        }
        var a = report.Aggregate;
        sb.AppendLine(new string('-', 92));
        // The table shows rates to three decimals, while the report keeps four.
        sb.AppendLine(string.Format(culture, "Aggregate: gate-pass {0:F3} · attempts/block {1:F3} · uncited-numeric-rate {2:F3} · mean tokens/session {3:F1} · assumptions {4} · refusals {5}",
            a.GatePassRate, a.AttemptsPerBlock, a.NumericClaimsWithoutToolCallRate, a.MeanTokensPerSession, a.AssumptionsSurfaced, a.Refusals));
        sb.AppendLine(string.Format(culture, "Numeric claims: {0} total, {1} uncited (of tool sources), {2} echo-only cited (input-echo laundering, rate {3:F3}).", a.TotalNumericClaims, a.UncitedNumericClaims, a.EchoOnlyCitedClaims, a.EchoOnlyCitedRate));
        return sb.ToString();
    }

    /// <summary>
    /// Keeps width − 1 characters and appends an ellipsis, so a 30-character Id at width 28 becomes
    /// 27 characters plus "…", exactly 28 wide.
    /// </summary>
    static string Truncate(string value, int width) => value.Length > width ? value[..(width - 1)] + "…" : value;
}
