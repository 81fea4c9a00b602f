namespace TorlaVo.Core.DesignQuality.Motifs.Survey;

/// <summary>One curated example for a motif, as recorded in <c>motifs/&lt;name&gt;.examples.json</c>.</summary>
/// <param name="Features">
/// Scalar measurements, <b>0-based</b> against <see cref="ExamplesDocument.Features"/>: entry i pairs with
/// feature i (<c>Features[0]</c> is the confusability signal) — a query whose tuple's i-th member is unset is
/// excluded on feature i. Offset measurements are per-axis pairs, persisted under the deriver's _X/_Y name
/// (<c>(legIn_X, legIn_Y)</c>).</param>
/// <param name="Partial">Declared <c>present</c>+<c>absent</c> components (conjunction tuples only) — members
/// of the <c>Partial</c> marker list.</param>
/// <param name="NotApplicable">Declared N/A — distinct from absence ("this structure has no answer for X" vs
/// "this structure lacks X"). Members of the <c>Na</c> marker list.</param>
public sealed record ExampleRecord(
    string Id,
    string Fingerprint,
    string Design,
    string Vendor,
    string Sheet,
    string Path,
    string Anchor,
    string Qualifier,
    string Quarantine,
    bool? SingleSheetDesign,
    bool RailScopedOnly,
    IReadOnlyList<string> Provenance,
    IReadOnlyList<KeyValuePair<string, FeatureValue>> Features,
    IReadOnlyList<PartialFeature> Partial,
    IReadOnlyList<string> NotApplicable);

/// <summary>
/// The in-memory form of a motif's curated example file (<c>motifs/&lt;name&gt;.examples.json</c>): the feature
/// tuple + examples, with <c>builtFrom</c> provenance. This is what the measurement core classifies against.
/// </summary>
public sealed record ExamplesDocument(
    string Motif,
    int ClassifierVersion,
    BuiltFrom BuiltFrom,
    IReadOnlyList<FeatureDefinition> Features,
    IReadOnlyList<ExampleRecord> Examples);

/// <summary>A net name and how often the survey's mining saw it — the idiom registry seed.</summary>
public sealed record NameCount(string Name, int Count);

/// <summary>
/// A net name, how often it was seen, and its registry-v0 classification — the survey's power-net summary:
/// the curator's fast check that every name carrying a power-supply motif classifies as a power net.
/// </summary>
public sealed record NetNameCount(string Name, string Classification, int Count);

/// <summary>
/// What measurement parsing said about one design: how many parameter values resolved to a numeric and how many
/// did not. Feeds the survey's evaluability aggregate.
/// </summary>
public sealed record DesignNetStats(string Design, int ValuesParsed, int ValuesUnparsed,
    IReadOnlyList<string> ForeignSupplySymbols);
