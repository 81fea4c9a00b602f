using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// The saved diagram arrangement of the walkthroughs: per walkthrough, the lane order and the row
/// of each step. Walkthroughs without an entry are arranged automatically.
/// </summary>
public sealed record SpecificationFlowArrangement(string SchemaId, IReadOnlyList<SpecificationArrangedFlow> Flows)
{
    private const string Schema = "torlavo.specification.flow-arrangement.v1", DomainId = "specification-flow-arrangement",
        PresentationPath = "presentation/flow-arrangement.json";

    /// <summary>The saved arrangement of a snapshot, or null when none was saved.</summary>
    public static SpecificationFlowArrangement? Read(SpecificationSnapshot snapshot)
    {
        var arrangement = SpecificationPreparationArtifacts.Read<SpecificationFlowArrangement>(snapshot, DomainId)
            ?? (snapshot.ExportFiles().TryGetValue(PresentationPath, out var bytes)
                ? CanonicalDesignJson.Deserialize<SpecificationFlowArrangement>(new System.Text.UTF8Encoding(false, true).GetString(bytes))
                : null);
        arrangement?.Validate(snapshot.Root);
        return arrangement;
    }

    /// <summary>An arrangement with no saved walkthrough, so every diagram is arranged automatically.</summary>
    public static SpecificationFlowArrangement Empty(SpecificationSnapshot snapshot) => new(Schema, []);

    /// <summary>
    /// The snapshot with this arrangement saved beside it as its presentation file; the revision
    /// and its hash stay as they are.
    /// </summary>
    public SpecificationSnapshot Apply(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Validate(snapshot.Root);
        var files = snapshot.ExportFiles().ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        files[PresentationPath] = ExportBytes();
        return SpecificationSnapshot.Open(files);
    }

    /// <summary>The canonical bytes of the arrangement.</summary>
    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);

    /// <summary>
    /// Checks that arrangements exist only beside saved design views, each walkthrough is arranged
    /// once with each lane and step once, and rows lie within 0 to 255.
    /// </summary>
    public void Validate(DesignRevisionRoot root)
    {
        if (SchemaId != Schema || Flows is null || Flows.Any(flow => flow is null))
            throw new ArgumentException("Unsupported walkthrough arrangement.");
        if (Flows.Count != 0 && root.DesignContract.DomainArtifacts.All(value => value.DomainId != "specification-design-views"))
            throw new ArgumentException("Save the design views before arranging their walkthroughs.");
        if (Flows.Select(flow => flow.Id).Distinct(StringComparer.Ordinal).Count() != Flows.Count)
            throw new ArgumentException("Arrange each walkthrough once.");
        foreach (var flow in Flows)
        {
            if (flow.Lanes is null || flow.Steps is null ||
                flow.Lanes.Distinct(StringComparer.Ordinal).Count() != flow.Lanes.Count ||
                flow.Steps.Select(step => step.Id).Distinct(StringComparer.Ordinal).Count() != flow.Steps.Count ||
                flow.Steps.Any(step => step.Row is < 0 or > byte.MaxValue))
                throw new ArgumentException("Arrange each lane and step once, in rows 0 to 255.");
        }
    }
}

/// <summary>One walkthrough's saved lane order and step rows.</summary>
public sealed record SpecificationArrangedFlow(string Id, IReadOnlyList<string> Lanes, IReadOnlyList<SpecificationArrangedStep> Steps);

/// <summary>The row a step is drawn in.</summary>
public sealed record SpecificationArrangedStep(string Id, int Row);
