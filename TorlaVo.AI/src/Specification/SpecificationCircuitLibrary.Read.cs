using System.Text.Json;
using TorlaVo.Core.Library;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

public static partial class SpecificationCircuitLibrary
{
    /// <summary>A broad search returns at most twenty hits.</summary>
    internal const int MaximumSearchHits = 20;

    static readonly JsonSerializerOptions FactOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Reads one symbol or footprint, or searches symbols or footprints, in the libraries the user
    /// has enabled, and returns what was found as the lookup's JSON fact. A search hit lists the
    /// library and name; an inspected symbol lists its properties (Footprint among them), footprint
    /// filters and pins; an inspected footprint lists its description, tags and pads. A missing
    /// symbol or footprint throws, so no fact claims an asset that was not read.
    /// </summary>
    public static async Task<SpecificationCircuitFact> ReadAsync(
        LibraryService library, SpecificationCircuitLookup lookup, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(lookup);
        token.ThrowIfCancellationRequested();
        object content;
        switch (lookup.Kind)
        {
            case "symbol-search" or "footprint-search":
                if (string.IsNullOrWhiteSpace(lookup.Query) || lookup.Query.Length > 160 || lookup.Query.Any(char.IsControl) ||
                    lookup.Library is not null || lookup.Name is not null || lookup.SourceHash is not null || lookup.Page is not null)
                    throw new InvalidDataException("A library search needs one short query and nothing else.");
                content = lookup.Kind == "symbol-search"
                    ? await library.SearchSymbolsAsync(lookup.Query.Trim(), MaximumSearchHits).ConfigureAwait(false)
                    : SearchFootprints(library, lookup.Query.Trim(), token);
                break;
            case "symbol" or "footprint":
                if (lookup.Library is null || lookup.Name is null || !ValidName(lookup.Library) || !ValidName(lookup.Name) ||
                    lookup.Query is not null || lookup.SourceHash is not null || lookup.Page is not null)
                    throw new InvalidDataException("A library read needs an exact library and name.");
                content = lookup.Kind == "symbol"
                    ? Describe(lookup.Library, await library.GetSymbolAsync(lookup.Library, lookup.Name).ConfigureAwait(false)
                        ?? throw new InvalidOperationException($"Symbol {lookup.Library}:{lookup.Name} is not in the enabled libraries."))
                    : Describe(lookup.Library, await library.GetFootprintAsync(lookup.Library, lookup.Name).ConfigureAwait(false)
                        ?? throw new InvalidOperationException($"Footprint {lookup.Library}:{lookup.Name} is not in the enabled libraries."),
                        lookup.Name);
                break;
            default:
                throw new InvalidDataException("Only library searches and exact symbol or footprint reads are library lookups.");
        }
        token.ThrowIfCancellationRequested();
        return new SpecificationCircuitFact(lookup, JsonSerializer.Serialize(content, FactOptions));
    }

    // Footprint names are the .kicad_mod files of each enabled footprint library, matched by a
    // case-insensitive substring and listed by library then name.
    static IReadOnlyList<LibraryItemSummary> SearchFootprints(LibraryService library, string query, CancellationToken token)
    {
        var hits = new List<LibraryItemSummary>();
        foreach (var entry in library.Libraries.Where(entry => entry.Type == LibraryType.Footprint && !entry.IsDisabled)
                     .OrderBy(entry => entry.Name, StringComparer.Ordinal))
        {
            token.ThrowIfCancellationRequested();
            if (!Directory.Exists(entry.ResolvedPath)) continue;
            foreach (var name in Directory.EnumerateFiles(entry.ResolvedPath, "*.kicad_mod")
                         .Select(Path.GetFileNameWithoutExtension).OfType<string>()
                         .Where(name => name.Contains(query, StringComparison.OrdinalIgnoreCase))
                         .Order(StringComparer.Ordinal))
            {
                hits.Add(new LibraryItemSummary(entry.Name, name, LibraryType.Footprint, entry.Description));
                if (hits.Count == MaximumSearchHits) return hits;
            }
        }
        return hits;
    }

    static object Describe(string library, TorlaVo.Core.Model.Schematic.LibSymbol symbol) => new
    {
        library,
        name = symbol.Name,
        extends = symbol.Extends,
        isPower = symbol.IsPower,
        properties = symbol.Properties.Select(property => new { name = property.Name, value = property.Value }),
        footprintFilters = symbol.FootprintFilters,
        pins = symbol.SubSymbols.SelectMany(unit => unit.Pins.Select(pin => new
        {
            number = pin.Number,
            name = pin.Name,
            type = pin.ElectricalType.ToString(),
            unit = unit.Unit
        })).DistinctBy(pin => (pin.number, pin.unit))
    };

    static object Describe(string library, TorlaVo.Core.Model.Footprint footprint, string name) => new
    {
        library,
        name,
        description = footprint.Description,
        tags = footprint.Tags,
        pads = footprint.Pads.Select(pad => new { number = pad.Number, mount = pad.Attribute.ToString() })
    };
}
