using System.Text;
using System.Text.Json;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>
/// One library symbol or footprint met in a circuit conversation: its kind, library and name, the
/// hash of the fact that holds it (the inspection, or the search that found it), whether it was
/// inspected, and whether the research cites it as a candidate.
/// </summary>
public sealed record SpecificationLibraryItem(string Kind, string Library, string Name, string RecordHash, bool Inspected, bool Cited);

/// <summary>
/// The library assets a circuit conversation explored, rebuilt from its facts: every inspected
/// symbol and footprint, and the search hits not inspected yet.
/// </summary>
public sealed class SpecificationLibraryExploration
{
    public SpecificationLibraryExploration(IReadOnlyList<SpecificationCircuitFact> facts, SpecificationCircuitResearch? research = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        var cited = research?.Roles.SelectMany(role => role.Candidates).Select(candidate => candidate.FactHash).ToHashSet(StringComparer.Ordinal) ?? [];
        static string Hash(SpecificationCircuitFact fact) => ArtifactHash.Compute(Encoding.UTF8.GetBytes(fact.Content)).ToString();
        var items = facts.Where(fact => fact.Lookup.Kind is "symbol" or "footprint" && fact.Lookup.Library is not null && fact.Lookup.Name is not null)
            .Select(fact => new SpecificationLibraryItem(fact.Lookup.Kind, fact.Lookup.Library!, fact.Lookup.Name!, Hash(fact), true, cited.Contains(Hash(fact))))
            .DistinctBy(item => item.RecordHash).ToList();
        foreach (var fact in facts.Where(fact => fact.Lookup.Kind is "symbol-search" or "footprint-search"))
        {
            using var document = JsonDocument.Parse(fact.Content);
            if (document.RootElement.ValueKind != JsonValueKind.Array) continue;
            var kind = fact.Lookup.Kind == "symbol-search" ? "symbol" : "footprint";
            foreach (var hit in document.RootElement.EnumerateArray())
            {
                if (hit.ValueKind != JsonValueKind.Object || !hit.TryGetProperty("libraryName", out var library) || library.ValueKind != JsonValueKind.String ||
                    !hit.TryGetProperty("name", out var name) || name.ValueKind != JsonValueKind.String)
                    continue;
                if (items.Any(item => item.Kind == kind && item.Library == library.GetString() && item.Name == name.GetString())) continue;
                items.Add(new(kind, library.GetString()!, name.GetString()!, Hash(fact), false, false));
            }
        }
        Items = items;
    }

    public IReadOnlyList<SpecificationLibraryItem> Items { get; }
}
