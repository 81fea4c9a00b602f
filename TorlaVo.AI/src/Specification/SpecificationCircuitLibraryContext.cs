using System.Text;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// The inspected symbols and footprints a request keeps beside its windowed facts: research
/// candidates first, then the newest, each with the fact that inspected it.
/// </summary>
internal sealed class SpecificationCircuitLibraryContext
{
    private SpecificationCircuitLibraryContext(IReadOnlyList<Inspection> records) => Records = records;

    public IReadOnlyList<Inspection> Records { get; }

    public static SpecificationCircuitLibraryContext Create(
        IReadOnlyList<SpecificationCircuitFact> facts, SpecificationCircuitResearch? research)
    {
        var inspected = new SpecificationLibraryExploration(facts, research).Items.Where(static item => item.Inspected).ToArray();
        var selected = SpecificationCircuitContextWindow.SelectInspections(inspected, research);
        // Each record keeps the newest fact whose content hash is the item's record hash.
        return new([.. selected.Select(item => new Inspection(item.Kind, item.Library, item.Name, item.RecordHash, item.Cited,
            facts.Last(fact => fact.Lookup.Kind == item.Kind &&
                ArtifactHash.Compute(Encoding.UTF8.GetBytes(fact.Content)).ToString() == item.RecordHash)))]);
    }

    /// <summary>The records without their content: kind, library, name, fact hash and whether research cites it.</summary>
    public IReadOnlyList<object> Index() =>
        [.. Records.Select((record, index) => new { index, record.Kind, record.Library, record.Name, record.FactHash, record.Cited })];

    /// <summary>One inspected library item and the fact (lookup and content) that inspected it.</summary>
    public sealed record Inspection(string Kind, string Library, string Name, string FactHash, bool Cited, SpecificationCircuitFact Fact);
}
