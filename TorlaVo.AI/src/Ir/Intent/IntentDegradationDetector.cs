using System.Globalization;

namespace TorlaVo.AI.Ir.Intent;

/// <summary>
/// One intent-declared item an accepted plan no longer carries: a channel group (the blocks laid
/// out as repeated columns) or a grouping hint (a cluster under one heading), named by its kind
/// and its block ids.
/// </summary>
public sealed record IntentDrop(string Kind, IReadOnlyList<string> BlockIds, string? Heading)
{
    /// <summary>"channel group [A, B]" or "grouping 'Inputs' [A, B]".</summary>
    public string Describe() =>
        Heading is null
            ? string.Create(CultureInfo.InvariantCulture, $"{Kind} [{string.Join(", ", BlockIds)}]")
            : string.Create(CultureInfo.InvariantCulture, $"{Kind} '{Heading}' [{string.Join(", ", BlockIds)}]");
}

/// <summary>
/// What an accepted plan dropped from the prior round's intent, split into the drops the prior
/// rejection implicated (it named one of the item's blocks or its heading, so the author was
/// asked to change it) and the unprovoked ones (Decision A-1).
/// </summary>
public sealed record IntentDegradationReport(IReadOnlyList<IntentDrop> UnprovokedDrops, int ImplicatedDropCount)
{
    /// <summary>The report of a run with nothing to compare against.</summary>
    public static IntentDegradationReport None { get; } = new([], 0);

    public bool HasUnprovokedDrops => UnprovokedDrops.Count > 0;

    /// <summary>One line per unprovoked drop, in detection order.</summary>
    public IReadOnlyList<string> DescribeUnprovokedDrops() => [.. UnprovokedDrops.Select(d => d.Describe())];

    /// <summary>
    /// The findings handed to the restore round's author call: one per unprovoked drop, asking for
    /// the item back.
    /// </summary>
    public IReadOnlyList<string> BuildRestoreFindings() =>
        [.. UnprovokedDrops.Select(d =>
            $"your accepted plan dropped {d.Describe()} that the previous plan declared and no rejection asked to remove; keep it")];

    /// <summary>How many of the unprovoked drops <paramref name="intent"/> carries again.</summary>
    public int CountRetainedIn(ReconciledIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        var items = IntentDegradationDetector.Items(intent);
        return UnprovokedDrops.Count(d => items.Any(i => IntentDegradationDetector.SameItem(i, d)));
    }
}

/// <summary>
/// Compares the intent a rejected round declared with the intent of the plan accepted after it
/// and reports the channel groups and grouping hints that went missing on the way.
/// </summary>
public static class IntentDegradationDetector
{
    private const string ChannelGroupKind = "channel group";
    private const string GroupingKind = "grouping";

    public static IntentDegradationReport Detect(
        ReconciledIntent prior, ReconciledIntent accepted, IReadOnlyList<string> priorRejectionReasons)
    {
        ArgumentNullException.ThrowIfNull(prior);
        ArgumentNullException.ThrowIfNull(accepted);
        ArgumentNullException.ThrowIfNull(priorRejectionReasons);
        var kept = Items(accepted);
        var unprovoked = new List<IntentDrop>();
        var implicated = 0;
        foreach (var item in Items(prior).Where(p => !kept.Any(k => SameItem(k, p))))
        {
            if (Implicated(item, priorRejectionReasons)) implicated++;
            else unprovoked.Add(item);
        }

        return new IntentDegradationReport(unprovoked, implicated);
    }

    internal static List<IntentDrop> Items(ReconciledIntent intent) =>
    [
        .. intent.ChannelGroups.Select(g => new IntentDrop(ChannelGroupKind, Sorted(g.BlockIds), null)),
        .. intent.GroupingHints.Select(g => new IntentDrop(GroupingKind, Sorted(g.BlockIds), g.Heading)),
    ];

    /// <summary>The same kind over the same blocks; a grouping's heading may be reworded.</summary>
    internal static bool SameItem(IntentDrop a, IntentDrop b) =>
        string.Equals(a.Kind, b.Kind, StringComparison.Ordinal) && a.BlockIds.SequenceEqual(b.BlockIds, StringComparer.Ordinal);

    private static bool Implicated(IntentDrop item, IReadOnlyList<string> reasons) =>
        reasons.Any(r => item.BlockIds.Any(id => Mentions(r, id))
            || (item.Heading is { Length: > 0 } heading && r.Contains(heading, StringComparison.Ordinal)));

    /// <summary>Whether <paramref name="text"/> names <paramref name="id"/> as a whole word.</summary>
    private static bool Mentions(string text, string id)
    {
        if (id.Length == 0) return false;
        for (var at = text.IndexOf(id, StringComparison.Ordinal); at >= 0; at = text.IndexOf(id, at + 1, StringComparison.Ordinal))
        {
            var before = at == 0 || !IsWordChar(text[at - 1]);
            var end = at + id.Length;
            var after = end == text.Length || !IsWordChar(text[end]);
            if (before && after) return true;
        }

        return false;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    private static string[] Sorted(IReadOnlyList<string> ids) => [.. ids.Order(StringComparer.Ordinal)];
}
