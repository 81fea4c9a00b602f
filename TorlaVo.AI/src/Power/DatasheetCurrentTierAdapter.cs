using TorlaVo.AI.Models;
using TorlaVo.AI.Quality;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power;

namespace TorlaVo.AI.Power;

/// <summary>Adapts <see cref="DatasheetFactsProvider"/> (async, cache-first) into the
/// synchronous <see cref="DatasheetCurrentTier"/> delegate. There are two entry points. The sync
/// <see cref="Tier"/> only ever reads the cache and never blocks on an async call. A separate async
/// <see cref="PrefetchAsync"/> warms the cache with an explicit per-call parts cap, so a cold cache
/// yields zero datasheet reads and a later validation run is deterministic.
/// <para>
/// Key derivation: the part number is the symbol's <c>Value</c> (the schematic's MPN field, e.g.
/// <c>TPS5450</c>). The datasheet URL is the symbol's <c>Datasheet</c> field, accepted ONLY if it is an
/// absolute HTTP(S) URI (never a relative path, <c>~</c>-path or non-URL text).
/// </para>
/// <para>
/// The rating is the datasheet's documented MAXIMUM CONTINUOUS rating: a ceiling, NOT the measured
/// typical. Every returned reading carries <see cref="MaxRatingNote"/> so it can never be presented as
/// typical. On missing or ambiguous facts the adapter returns <c>null</c> (Unverified), never a
/// fabricated "OK".
/// </para>
/// </summary>
public sealed class DatasheetCurrentTierAdapter
{
    /// <summary>Default cap on how many parts one <see cref="PrefetchAsync"/> call will warm, so a
    /// validation of a board with many regulators does not trigger unbounded fetches. A caller may
    /// pass a different bound to <see cref="PrefetchAsync"/>; parts beyond the cap are not fetched but
    /// counted, so an artificially low or zero cap is NEVER silently indistinguishable from a
    /// fully-warmed cache.</summary>
    public const int DefaultMaxParts = 5;

    /// <summary>The exact provenance note stamped on every returned reading, so a cached current can
    /// never be presented as a measured typical.</summary>
    internal const string MaxRatingNote = "datasheet maximum continuous rating (ceiling, not typical)";

    private readonly DatasheetFactsProvider _facts;

    /// <summary>Constructs a new instance.</summary>
    public DatasheetCurrentTierAdapter(DatasheetFactsProvider facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        _facts = facts;
    }

    /// <summary>The synchronous <see cref="DatasheetCurrentTier"/> delegate over
    /// <see cref="ResolveCached"/>. A fresh delegate over the same provider is created on every
    /// access.</summary>
    public DatasheetCurrentTier Tier => ResolveCached;

    /// <summary>Resolves a reading ENTIRELY from the in-memory cache. NEVER performs a network/LLM call and
    /// NEVER blocks on an async method — an un-warmed symbol, an absent URL, or an ambiguous rating is
    /// <c>null</c> (Unverified), so an offline/cold validation is always fast and deterministic.</summary>
    public DatasheetCurrentReading? ResolveCached(SchSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        string? partKey = DerivePartKey(symbol);
        if (partKey is null)
        {
            return null;
        }

        // A cache hit can still hold null facts; that counts as a miss, so an Unverified reading
        // never comes from an empty entry.
        if (!_facts.TryGetCachedFacts(partKey, out var facts) || facts is null)
        {
            return null;
        }

        // Only a finite, strictly positive maximum counts. Zero, negative, NaN or infinite values
        // give null rather than a reading that would pass every load check.
        double? amps = ExtractCurrentAmps(facts);
        if (amps is null)
        {
            return null;
        }

        return new DatasheetCurrentReading(amps.Value, MaxRatingNote);
    }

    /// <summary>
    /// Warms the provider's cache for at most <paramref name="maxParts"/> DISTINCT, not-yet-cached part
    /// numbers drawn from <paramref name="symbols"/>, in encounter order, each keyed by MPN and given its
    /// datasheet URL as the HTTP source. First wins: a part whose key collides with an already-seen part
    /// is not re-fetched. Symbols with no resolvable absolute-http(s) URL are skipped without a network
    /// touch (cache-first discipline). Returns counts so a caller can check that the cap was
    /// honoured and that capped-out parts were counted, not silently dropped.
    /// </summary>
    public async Task<DatasheetPrefetchResult> PrefetchAsync(
        IEnumerable<SchSymbol> symbols,
        int maxParts = DefaultMaxParts,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        ArgumentOutOfRangeException.ThrowIfNegative(maxParts);

        // Part keys compare case-insensitively, so "tps5450" and "TPS5450" are treated as one part
        // and only the first symbol seen for it is fetched.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fetched = 0;
        var skipped = 0;

        foreach (SchSymbol symbol in symbols)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string? partKey = DerivePartKey(symbol);
            string? url = DeriveDatasheetUrl(symbol);
            // Order matters here: the key is added to the seen set before the cache check, so a
            // part already cached is still marked seen and a later duplicate cannot be fetched or
            // counted as skipped.
            if (partKey is null || url is null || !seen.Add(partKey) || _facts.IsCached(partKey))
            {
                continue;
            }

            // The cap is checked only after deduplication and the cache test, so skipped counts
            // distinct uncached parts that have a URL. With a cap of 0, every such part lands in
            // skipped and nothing is fetched.
            if (fetched >= maxParts)
            {
                skipped++;
                continue;
            }

            await _facts.GetFactsAsync(
                new DatasheetFactsRequest(partKey, url, partKey, NullIfEmpty(symbol.Reference)),
                cancellationToken).ConfigureAwait(false);
            // The result of the fetch is discarded; the call only fills the provider's cache,
            // which ResolveCached reads later.
            fetched++;
        }

        return new DatasheetPrefetchResult(fetched, skipped, maxParts);
    }

    internal static string? DerivePartKey(SchSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        return string.IsNullOrWhiteSpace(symbol.Value) ? null : symbol.Value;
    }

    internal static string? DeriveDatasheetUrl(SchSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Trimming comes before the scheme test so that surrounding whitespace does not reject an
        // otherwise valid URL.
        string value = symbol.GetFieldValue("Datasheet").Trim();
        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The prefix test rejects relative paths and other schemes first; TryCreate then rejects a
        // malformed remainder. The normalised AbsoluteUri is returned, not the raw field text.
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ? uri.AbsoluteUri : null;
    }

    private static double? ExtractCurrentAmps(ComponentAnalysisResult facts)
    {
        if (facts.Parameters?.CurrentMax is { } max && double.IsFinite(max) && max > 0)
        {
            return max;
        }

        return null;
    }

    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrEmpty(value) ? null : value;
}
