namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

/// <summary>The survey's <c>verdicts.json</c>: the owner's verdict on each example of a motif, by example id.</summary>
public sealed record VerdictsDocument(string Motif, IReadOnlyDictionary<string, StoredVerdict> Verdicts)
{
    /// <summary>A document for <paramref name="motif"/> with no verdict yet.</summary>
    public static VerdictsDocument Empty(string motif) =>
        new(motif, new Dictionary<string, StoredVerdict>(StringComparer.Ordinal));
}

/// <summary>
/// One stored verdict (<c>accept</c>, <c>reject</c> or <c>pending</c>) on the drawing with
/// <see cref="Fingerprint"/>, with the feature values it saw; a verdict put back to pending because
/// its drawing changed keeps the earlier verdict as <see cref="Previous"/>.
/// </summary>
public sealed record StoredVerdict(
    string Fingerprint,
    string Verdict,
    string Note,
    string? At,
    VerdictSeen? Seen,
    StoredVerdict? Previous);

/// <summary>The classifier version and feature values an example had when it was judged.</summary>
public sealed record VerdictSeen(int ClassifierVersion, IReadOnlyList<KeyValuePair<string, FeatureValue>> Features);

/// <summary>One verdict the report page copies out, exactly one per judged example.</summary>
public sealed record VerdictExportDocument(
    string Motif,
    string ExampleId,
    string Fingerprint,
    string Verdict,
    string Note,
    string At);
