using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// One user-supplied supporting source: a captured evidence source chosen for a role, the objects
/// it supports, and the sources it replaced. An unsupplied input keeps its last selected source.
/// </summary>
public sealed record SpecificationSupportingInput(
    Guid Id,
    string Title,
    string Kind,
    ArtifactRef Source,
    string FileName,
    bool IsSupplied,
    string Rationale,
    IReadOnlyList<string> RelatedObjectIds,
    IReadOnlyList<ArtifactRef> PreviousSources);

/// <summary>The edit of one supporting input; the source is named by its evidence record hash.</summary>
public sealed record SpecificationSupportingInputChange(
    Guid Id,
    string Title,
    string Kind,
    string EvidenceHash,
    bool IsSupplied,
    string Rationale,
    IReadOnlyList<string> RelatedObjectIds);

/// <summary>A captured source offered for a supporting input.</summary>
public sealed record SpecificationSupportingSourceChoice(string EvidenceHash, string Label, ArtifactRef Source);

/// <summary>What saving a supporting-input change affects, shown before it is confirmed.</summary>
public sealed record SpecificationSupportingInputPreview(string Summary, IReadOnlyList<string> Impact, SpecificationBomComparison? Comparison)
{
    public IReadOnlyList<string> DependencyPaths { get; init; } = [];
}

/// <summary>The supporting-information section of a revision, saved as one preparation artifact.</summary>
public sealed record SpecificationSupportingInputs(string Schema, IReadOnlyList<SpecificationSupportingInput> Items)
{
    private const string DomainId = "specification-supporting-inputs", CurrentSchema = "torlavo.specification.supporting-inputs.v1",
        SelectedPrefix = "inputs/supporting/";

    /// <summary>The roles a supporting source may take.</summary>
    public static IReadOnlyList<string> Kinds { get; } = ["Reference document", "Datasheet", "BOM", "Mechanical drawing"];

    /// <summary>The saved section of a snapshot, or an empty one when none was saved.</summary>
    public static SpecificationSupportingInputs Read(SpecificationSnapshot snapshot)
    {
        var saved = SpecificationPreparationArtifacts.Read<SpecificationSupportingInputs>(snapshot, DomainId);
        if (saved is null) return new(CurrentSchema, []);
        if (saved.Schema != CurrentSchema || saved.Items is null)
            throw new InvalidDataException("Unsupported supporting-input section.");
        return saved;
    }

    /// <summary>
    /// The authoritative input a selected source is retained as: the same bytes and hash under the
    /// inputs folder, so the evidence copy stays bound to its own record.
    /// </summary>
    public static ArtifactRef SelectedArtifact(ArtifactRef source) =>
        new(SelectedPrefix + Path.GetFileName(source.RelativePath), source.ContentHash, source.MediaType, source.ProducerId, source.ProducerVersion);

    /// <summary>The inputs whose earlier source was the given one, or which keep it only as unsupplied.</summary>
    public IReadOnlyList<SpecificationSupportingInput> Replacing(ArtifactRef source) =>
        [.. Items.Where(item => item.PreviousSources.Any(previous => SpecificationMeasurement.SameSource(previous, source)) ||
            !item.IsSupplied && SpecificationMeasurement.SameSource(item.Source, source))];

    /// <summary>
    /// The section with one input added or replaced. The source must be a captured evidence source
    /// of this revision and the links live objects; a changed source moves the old one to history.
    /// </summary>
    public SpecificationSupportingInputs Apply(SpecificationSnapshot snapshot, SpecificationSupportingInputChange change)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(change);
        if (change.Id == Guid.Empty) throw new ArgumentException("A supporting input needs an identity.");
        SpecificationIntake.RequireText(change.Title, 200, nameof(change.Title));
        SpecificationIntake.RequireText(change.Rationale, 4000, nameof(change.Rationale));
        if (!Kinds.Contains(change.Kind)) throw new ArgumentException("Choose a listed supporting-input role.");
        var live = snapshot.Root.EnumerateLiveStableIds().Select(id => id.ToString()).ToHashSet(StringComparer.Ordinal);
        if (change.RelatedObjectIds is not { Count: >= 1 and <= 128 } ||
            change.RelatedObjectIds.Distinct(StringComparer.Ordinal).Count() != change.RelatedObjectIds.Count ||
            change.RelatedObjectIds.Any(id => !live.Contains(id)))
            throw new ArgumentException("Link a supporting input to 1–128 distinct objects in this specification.");
        var view = SpecificationEvidence.Read(snapshot).SingleOrDefault(value => value.Record.EvidenceRecordHash?.ToString() == change.EvidenceHash)
            ?? throw new ArgumentException("Choose a source captured in this specification.");
        var prior = Items.SingleOrDefault(item => item.Id == change.Id);
        IReadOnlyList<ArtifactRef> previous = prior is null ? [] :
            SpecificationMeasurement.SameSource(prior.Source, view.Source) ? prior.PreviousSources : [.. prior.PreviousSources, prior.Source];
        var item = new SpecificationSupportingInput(change.Id, change.Title, change.Kind, view.Source, view.FileName,
            change.IsSupplied, change.Rationale, [.. change.RelatedObjectIds], previous);
        return new(CurrentSchema, prior is null ? [.. Items, item] : [.. Items.Select(value => value.Id == change.Id ? item : value)]);
    }

    /// <summary>The canonical bytes saved as the supporting-input artifact.</summary>
    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);
}
