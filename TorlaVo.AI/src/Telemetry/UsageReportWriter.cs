/*
 * Turns the calls a TokenLedger has recorded into a per-stage cost summary and writes it twice, as
 * indented camel-case JSON and then as a Markdown table. Rows come from one snapshot of the
 * ledger's calls, one row per stage plus a closing total row, each priced by the given
 * ModelPricing.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace TorlaVo.AI.Telemetry;

/// <summary>
/// Writes a run's cost-report pair from its <see cref="TokenLedger"/>: <c>cost-report.json</c>
/// (calls, tokens and cost per stage, and the totals) and <c>cost-report.md</c> (the same as a table).
/// </summary>
public static class UsageReportWriter
{
    public const string JsonFileName = "cost-report.json";
    public const string MarkdownFileName = "cost-report.md";

    private static readonly JsonSerializerOptions s_json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static async Task WriteAsync(string outputDir, string runId, TokenLedger ledger, ModelPricing pricing, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(outputDir);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(pricing);

        // Calls is copied under the ledger's lock, so the stage rows and the total are built from
        // the same list even if more calls are recorded meanwhile.
        IReadOnlyList<LlmCallUsage> calls = ledger.Calls;
        // Stage names are grouped and sorted ordinally, so "Specialist" and "specialist" become
        // two rows and uppercase names sort first.
        List<StageRow> stages = [.. calls
            .GroupBy(call => call.Stage, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => Row(group.Key, group.ToList(), pricing))];
        // The total is priced from the summed tokens of all calls rather than by adding the stage
        // costs.
        StageRow total = Row("total", calls, pricing);
        CostReport report = new(runId, pricing.Route, pricing.InputUsdPerMillion, pricing.OutputUsdPerMillion,
            ledger.BudgetTokens, ledger.SpentTokens, stages, total);

        Directory.CreateDirectory(outputDir);
        await File.WriteAllTextAsync(Path.Combine(outputDir, JsonFileName), JsonSerializer.Serialize(report, s_json), ct)
            .ConfigureAwait(false);

        CultureInfo ci = CultureInfo.InvariantCulture;
        StringBuilder md = new();
        md.AppendLine(ci, $"# Cost report — {runId}");
        md.AppendLine();
        // Invariant culture fixes the N0 output, so 1234567 spent tokens print as "1,234,567".
        md.AppendLine(ci, $"Route `{pricing.Route}` · ${pricing.InputUsdPerMillion} / ${pricing.OutputUsdPerMillion} per million input / output tokens · {ledger.SpentTokens:N0} of {ledger.BudgetTokens:N0} tokens spent");
        md.AppendLine();
        md.AppendLine("| Stage | Calls | Input tokens | Output tokens | Estimated | Cost (USD) |");
        md.AppendLine("|---|---:|---:|---:|---:|---:|");
        foreach (StageRow row in stages.Append(total))
        {
            // With input priced at 3 USD per million, 1500 input tokens and no output cost 1500 *
            // 3 / 1,000,000 = 0.0045, shown as "0.0045".
            md.AppendLine(ci, $"| {row.Stage} | {row.Calls} | {row.InputTokens:N0} | {row.OutputTokens:N0} | {row.EstimatedCalls} | {row.CostUsd:F4} |");
        }

        await File.WriteAllTextAsync(Path.Combine(outputDir, MarkdownFileName), md.ToString(), ct).ConfigureAwait(false);
    }

    private static StageRow Row(string stage, IReadOnlyCollection<LlmCallUsage> calls, ModelPricing pricing)
    {
        // Each call's int counts are widened to long before summing, so many large calls cannot
        // overflow the total.
        long input = calls.Sum(call => (long)call.InputTokens);
        long output = calls.Sum(call => (long)call.OutputTokens);
        return new StageRow(stage, calls.Count, input, output, calls.Count(call => call.TokensAreEstimated), pricing.CostUsd(input, output));
    }

    private sealed record StageRow(string Stage, int Calls, long InputTokens, long OutputTokens, int EstimatedCalls, decimal CostUsd);

    private sealed record CostReport(
        string RunId,
        string Route,
        decimal InputUsdPerMillion,
        decimal OutputUsdPerMillion,
        long BudgetTokens,
        long SpentTokens,
        IReadOnlyList<StageRow> Stages,
        StageRow Total);
}
