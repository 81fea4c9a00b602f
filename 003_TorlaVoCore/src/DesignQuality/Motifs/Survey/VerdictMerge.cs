using System.Globalization;
using System.Text.RegularExpressions;

namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

/// <summary>The merged verdicts and a line for each verdict put back to pending or export left out.</summary>
public sealed record VerdictMergeResult(VerdictsDocument Verdicts, IReadOnlyList<string> Notices);

/// <summary>
/// Merges the page's exported verdicts into verdicts.json by the recency rule,
/// the rule the report page applies before the merge.
/// </summary>
public static partial class VerdictMerge
{
    /// <summary>
    /// A stored verdict on an earlier drawing goes back to pending on the current drawing and keeps
    /// itself as the previous verdict. An export replaces the stored entry only when it judges the example's current drawing
    /// and the entry does not, the entry is pending or absent, or the export's time is a strictly
    /// later instant; the verdict then records the feature values it saw. Exports for another
    /// motif, an unknown example, an earlier drawing, or without an accept/reject verdict and a
    /// valid time are left out with a notice. Entries for examples no longer listed are kept.
    /// </summary>
    public static VerdictMergeResult Regenerate(ExamplesDocument examples, VerdictsDocument existing,
        IReadOnlyList<VerdictExportDocument> exports)
    {
        var notices = new List<string>();
        var merged = new SortedDictionary<string, StoredVerdict>(StringComparer.Ordinal);
        foreach (var (id, stored) in existing.Verdicts)
            merged[id] = stored;
        var byId = examples.Examples.ToDictionary(e => e.Id, StringComparer.Ordinal);
        foreach (var example in examples.Examples)
        {
            if (!merged.TryGetValue(example.Id, out var stored) || stored.Fingerprint == example.Fingerprint)
                continue;
            // A pending entry on an earlier drawing keeps the verdict it already holds as previous.
            merged[example.Id] = new StoredVerdict(example.Fingerprint, "pending", string.Empty, null, null,
                stored.Verdict == "pending" ? stored.Previous : stored with { Previous = null });
            if (stored.Verdict != "pending")
                notices.Add($"{example.Id}: the drawing changed since the {stored.Verdict} verdict; it is pending again.");
        }

        foreach (var export in exports)
        {
            long at = 0;
            string? skipped = export.Motif != examples.Motif ? $"is for motif '{export.Motif}'"
                : !byId.TryGetValue(export.ExampleId, out var example) ? "names no example"
                : export.Fingerprint != example.Fingerprint ? "judges an earlier drawing"
                : export.Verdict is not ("accept" or "reject") ? $"has verdict '{export.Verdict}'"
                : !TryInstant(export.At, out at) ? $"has no valid time ('{export.At}')"
                : null;
            if (skipped is not null)
            {
                notices.Add($"{export.ExampleId}: export left out, it {skipped}.");
                continue;
            }

            example = byId[export.ExampleId];
            merged.TryGetValue(example.Id, out var current);
            if (current is not null && current.Fingerprint == example.Fingerprint && current.Verdict != "pending"
                && TryInstant(current.At, out var storedAt) && at <= storedAt)
            {
                notices.Add($"{example.Id}: the stored {current.Verdict} verdict is as recent as the export and stands.");
                continue;
            }
            merged[example.Id] = new StoredVerdict(example.Fingerprint, export.Verdict, export.Note, export.At,
                new VerdictSeen(examples.ClassifierVersion, example.Features), null);
        }
        return new VerdictMergeResult(new VerdictsDocument(examples.Motif, merged), notices);
    }

    /// <summary>
    /// An ISO-8601 instant with seconds, a fraction of 1 to 7 digits, Z or an offset of at most
    /// 14:00, on a calendar day that exists; compared in whole milliseconds, as the page compares.
    /// </summary>
    private static bool TryInstant(string? text, out long unixMilliseconds)
    {
        unixMilliseconds = 0;
        var match = text is null ? null : InstantPattern().Match(text);
        if (match is null || !match.Success)
            return false;
        if (match.Groups[1].Success
            && (int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) > 59
                || int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) * 60
                    + int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture) > 14 * 60))
            return false;
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var instant))
            return false;
        unixMilliseconds = instant.ToUnixTimeMilliseconds();
        return true;
    }

    [GeneratedRegex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}T(?:[01][0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9](?:\.[0-9]{1,7})?(?:Z|[+-]([0-9]{2}):([0-9]{2}))$")]
    private static partial Regex InstantPattern();
}
