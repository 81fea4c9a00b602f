/*
 * Follows up a fact already read from a library with at most two related reads. When a symbol
 * search returned exactly one hit, it reads that symbol. When a symbol names exactly one
 * footprint, it reads that footprint. Lookups are derived only from the fact's JSON content. Reads
 * are appended to the shared facts list, and read failures go to the issues list.
 */
using TorlaVo.Core.Library;
using System.Text.Json;

namespace TorlaVo.AI.Specification;

/// <summary>Performs one explicit lookup against a library the user already has enabled.</summary>
public static partial class SpecificationCircuitLibrary
{
    /// <summary>
    /// Yields a lookup only when exactly one distinct non-blank Footprint value exists and it
    /// splits on ':' into two valid names without '*' or '?'. Example: "A:B" gives library A and
    /// name B. "A:B:C" has three parts and gives null.
    /// </summary>
    internal static TorlaVo.Specification.SpecificationCircuitLookup? SuggestedFootprint(TorlaVo.Specification.SpecificationCircuitFact fact)
    {
        if (fact.Lookup.Kind != "symbol")
            return null;
        using JsonDocument document = JsonDocument.Parse(fact.Content);
        if (!document.RootElement.TryGetProperty("properties", out JsonElement properties) || properties.ValueKind != JsonValueKind.Array)
            return null;
        string[] values = [.. properties.EnumerateArray()
            .Where(static property => property.TryGetProperty("name", out JsonElement name) && name.GetString() == "Footprint")
            .Select(static property => property.TryGetProperty("value", out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null)
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Cast<string>().Distinct(StringComparer.Ordinal)];
        if (values.Length != 1)
            return null;
        string[] parts = values[0].Split(':');
        return parts.Length == 2 && parts.All(ValidName) && !values[0].Any(static character => character is '*' or '?')
            ? new TorlaVo.Specification.SpecificationCircuitLookup("footprint", null, parts[0], parts[1], null, null)
            : null;
    }

    /// <summary>
    /// Rejects blanks, names over 300 characters, control characters and '/', ':' or '\\'.
    /// </summary>
    static bool ValidName(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 300
        && !value.Any(static character => char.IsControl(character) || character is '/' or ':' or '\\');

    /// <summary>
    /// Zero or several hits give null, so only an unambiguous result is followed.
    /// </summary>
    internal static TorlaVo.Specification.SpecificationCircuitLookup? UniqueSymbol(TorlaVo.Specification.SpecificationCircuitFact fact)
    {
        if (fact.Lookup.Kind != "symbol-search")
            return null;
        using JsonDocument document = JsonDocument.Parse(fact.Content);
        if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() != 1)
            return null;
        JsonElement item = document.RootElement[0];
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty("libraryName", out JsonElement library)
            || library.ValueKind != JsonValueKind.String || !item.TryGetProperty("name", out JsonElement name)
            || name.ValueKind != JsonValueKind.String || !ValidName(library.GetString()!) || !ValidName(name.GetString()!))
            return null;
        return new TorlaVo.Specification.SpecificationCircuitLookup("symbol", null, library.GetString()!, name.GetString()!, null, null);
    }

    internal static async Task InspectRelatedAsync(
        LibraryService library, TorlaVo.Specification.SpecificationCircuitFact fact,
        List<TorlaVo.Specification.SpecificationCircuitFact> facts, List<string> issues,
        IProgress<string>? progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        TorlaVo.Specification.SpecificationCircuitLookup? symbol = UniqueSymbol(fact);
        if (symbol is not null)
        {
            // An equal lookup already in facts is reused rather than read again.
            TorlaVo.Specification.SpecificationCircuitFact? loaded = facts.LastOrDefault(item => item.Lookup == symbol);
            if (loaded is null)
            {
                // RequireRoom sits outside the try, so reaching the limit aborts the whole call
                // instead of becoming an issue.
                RequireRoom(facts);
                progress?.Report($"Inspecting the only returned symbol: {symbol.Library}:{symbol.Name}");
                try { loaded = await ReadAsync(library, symbol, token).ConfigureAwait(false); facts.Add(loaded); }
                catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException)
                {
                    // Returning skips the footprint step, since there is no symbol content to take
                    // it from.
                    issues.Add($"The returned symbol {symbol.Library}:{symbol.Name} could not be inspected. Its search result remains uninspected; request an available exact symbol before citing it as a candidate.");
                    return;
                }
            }
            // The footprint comes from the inspected symbol; SuggestedFootprint returns null for
            // the search result itself.
            fact = loaded;
        }
        TorlaVo.Specification.SpecificationCircuitLookup? footprint = SuggestedFootprint(fact);
        if (footprint is null || facts.Any(item => item.Lookup == footprint))
            return;
        RequireRoom(facts);
        progress?.Report($"Inspecting the suggested footprint: {footprint.Library}:{footprint.Name}");
        // Only I/O, invalid-data and invalid-operation failures become issues; cancellation and
        // other exceptions propagate.
        try { facts.Add(await ReadAsync(library, footprint, token).ConfigureAwait(false)); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException)
        {
            issues.Add($"Suggested footprint {footprint.Library}:{footprint.Name} could not be inspected in the enabled libraries. Its package remains unresolved.");
        }
    }

    static void RequireRoom(List<TorlaVo.Specification.SpecificationCircuitFact> facts)
    {
        // The check runs before each read, so the list can reach 256 entries but not exceed them.
        if (facts.Count >= 256)
            throw new InvalidOperationException("The circuit conversation reached its retained lookup limit. Save this investigation before starting another.");
    }
}
