using System.Text.RegularExpressions;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Acceptance.Board;

using Board = TorlaVo.Core.Model.Board;

/// <summary>
/// Read-only named-component census used by the acceptance gate. Extraction is
/// pure; matching reads Footprint.Value/LibraryId and must not mutate the board.
/// </summary>
public static class SpecFidelityCensus
{
    /// <summary>
    /// A token needs at least two letters then at least two digits, e.g. "STM32F103-C8T6" matches
    /// while "R1" or "74HC595" do not; the timeout bounds matching on long spec text.
    /// </summary>
    private static readonly Regex s_partNumber = new(
        @"\b[A-Za-z]{2,}[0-9]{2,}[A-Za-z0-9]*(?:-[A-Za-z0-9.]+)*\b",
        RegexOptions.Compiled,
        TimeSpan.FromSeconds(5));

    /// <summary>
    /// Interface and standard names that look like part numbers but name no component on the board.
    /// </summary>
    private static readonly HashSet<string> s_stopwords = new(StringComparer.OrdinalIgnoreCase)
    {
        "USB20", "RS232", "RS485", "CAT5", "CAT6", "IEEE802", "WIFI6"
    };

    /// <summary>
    /// Evaluates spec centerpieces against the materialized board. Returns null
    /// for an empty-census spec (datasheet-basis-only / generic chip-replication
    /// specs), so the report omits the section rather than rendering a misleading "0 found".
    /// </summary>
    public static BoardGateReport.SpecFidelitySection? Evaluate(DesignSpec spec, Board board)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(board);

        IReadOnlyList<string> candidates = ExtractCenterpieceCandidates(spec);
        if (candidates.Count == 0)
        {
            return null;
        }

        List<BoardGateReport.SpecCenterpieceEntry> entries = new(candidates.Count);
        foreach (string candidate in candidates)
        {
            // Matching is a case-insensitive substring test, so "LM358" also matches a value such
            // as "LM358DR"; the lowest reference by ordinal order is reported for determinism.
            string? match = board.Footprints
                .Where(fp => (fp.Value?.Contains(candidate, StringComparison.OrdinalIgnoreCase) ?? false)
                             || fp.LibraryId.Contains(candidate, StringComparison.OrdinalIgnoreCase))
                .OrderBy(fp => fp.Reference, StringComparer.Ordinal)
                .Select(fp => fp.Reference)
                .FirstOrDefault();

            entries.Add(new BoardGateReport.SpecCenterpieceEntry
            {
                PartNumber = candidate,
                Present = match != null,
                MatchedByReference = match
            });
        }

        return new BoardGateReport.SpecFidelitySection
        {
            Centerpieces = entries,
            MissingCount = entries.Count(e => !e.Present)
        };
    }

    /// <summary>
    /// Pure extraction: distinct part-number-shaped tokens across the spec's
    /// requirements and board family, minus known interconnect stopwords,
    /// preserving first-seen order. An empty result IS the
    /// "datasheet-basis-only/chip-replication ⇒ empty census" contract.
    /// </summary>
    public static IReadOnlyList<string> ExtractCenterpieceCandidates(DesignSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // The board family is scanned after the requirements, so its tokens come last in
        // first-seen order; duplicates differing only in case keep the first spelling.
        return spec.AdditionalRequirements
            .Select(r => r.Description)
            .Append(spec.BoardFamily)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .SelectMany(t => s_partNumber.Matches(t!))
            .Select(m => m.Value)
            .Where(token => !s_stopwords.Contains(token))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
