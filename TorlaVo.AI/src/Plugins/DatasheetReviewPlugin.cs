/*
 * Exposes the datasheet-grounded reviewer as a Semantic Kernel function an agent can call, and
 * turns its result into a plain-text report. The kernel entry point reads the current schematic
 * and web client from caller-supplied delegates on each call. It returns early when no schematic
 * is open. RunAsync builds a facts provider backed by the client, runs the reviewer, and passes
 * the report to FormatReport. FormatReport prints the counts and then the findings grouped by rule
 * id. With no client, RunAsync logs and returns a fixed message instead of reviewing.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using TorlaVo.AI.Quality;
using TorlaVo.AI.Services;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Model.Schematic;
using Microsoft.SemanticKernel;
using Serilog;

namespace TorlaVo.AI.Plugins;

/// <summary>
/// Exposes the datasheet-grounded reviewer (<see cref="DatasheetGroundedReviewer"/>) as the
/// <c>review_schematic_grounded</c> agent function. Runs the grounded checks on the
/// active schematic.
/// </summary>
public sealed class DatasheetReviewPlugin
{
    /// <summary>
    /// Logger tagged with this class as its source context.
    /// </summary>
    private static readonly ILogger s_log = Log.Logger.ForContext<DatasheetReviewPlugin>();

    /// <summary>
    /// Returned verbatim by RunAsync when no client is given; it is the whole reply, not a prefix.
    /// </summary>
    internal const string NoBackendMessage =
        "datasheet review unavailable: no TorlaVoWeb connection configured";

    /// <summary>
    /// These delegates are invoked on every call rather than once, so each review sees whatever
    /// schematic and client are current at that moment; either may yield null.
    /// </summary>
    private readonly Func<Schematic?> _schematicProvider;
    private readonly Func<TorlaVoWebClient?> _clientProvider;

    public DatasheetReviewPlugin(
        Func<Schematic?> schematicProvider,
        Func<TorlaVoWebClient?> clientProvider)
    {
        // Null delegates are rejected here so later calls can invoke them without checks.
        _schematicProvider = schematicProvider ?? throw new ArgumentNullException(nameof(schematicProvider));
        _clientProvider = clientProvider ?? throw new ArgumentNullException(nameof(clientProvider));
    }

    [KernelFunction("review_schematic_grounded")]
    [Description("Review the active schematic against component datasheets: fetches datasheet facts via the TorlaVoWeb backend for ICs/transistors/relays that carry a Datasheet URL, then runs deterministic checks (pin-count match, power pins on recognised rails, design-hint surfacing). Returns parts checked/skipped and findings grouped by rule.")]
    public async Task<string> ReviewSchematicGrounded()
    {
        Schematic? schematic = _schematicProvider();
        if (schematic is null) return "No schematic open.";
        // A default token is passed, so a review started through the kernel function cannot be
        // cancelled.
        return await RunAsync(schematic, _clientProvider(), default).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the grounded review and returns a human/agent-readable report.
    /// Returns a "backend unavailable" report when there is no backend configured.
    /// </summary>
    public static async Task<string> RunAsync(
        Schematic schematic, TorlaVoWebClient? client, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        if (client is null)
        {
            s_log.Information("Datasheet-grounded review requested but no TorlaVoWeb backend is configured");
            return NoBackendMessage;
        }

        // A new provider is built on every run from the supplied client.
        var provider = new DatasheetFactsProvider(
            DatasheetFactsProvider.CreateBackendFetcher(client));
        var report = await DatasheetGroundedReviewer.ReviewAsync(
            schematic, provider, cancellationToken: cancellationToken).ConfigureAwait(false);
        return FormatReport(report);
    }

    internal static string FormatReport(DatasheetReviewReport report)
    {
        StringBuilder sb = new();
        sb.Append(CultureInfo.InvariantCulture,
            $"Datasheet-grounded review: {report.PartsChecked} part(s) checked, {report.PartsSkipped} skipped (no datasheet URL / passive / fetch budget / fetch failed).")
          .AppendLine();
        // With no findings the report is just the summary line plus one sentence.
        if (report.Findings.Count == 0)
        {
            sb.Append("No datasheet-grounded findings.");
            return sb.ToString();
        }

        // Ordinal comparison keeps rule ids that differ only by case in separate groups; GroupBy
        // yields groups in order of each rule's first finding.
        foreach (IGrouping<string, QualityViolation> group in report.Findings.GroupBy(f => f.RuleId, StringComparer.Ordinal))
        {
            List<QualityViolation> items = group.ToList();
            sb.AppendLine();
            // Severity is taken from the group's first finding, so a group with mixed severities
            // shows only that one, giving a header like "RuleX (Warning, 3):".
            sb.Append(CultureInfo.InvariantCulture,
                $"{group.Key} ({items[0].Severity}, {items.Count}):").AppendLine();
            foreach (QualityViolation v in items)
            {
                sb.Append("  - ").Append(v.Description).AppendLine();
            }
        }

        // TrimEnd drops the trailing line break left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
