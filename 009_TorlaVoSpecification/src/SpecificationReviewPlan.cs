using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// The preparation review plan: the documentation guidance it was prepared against and one
/// recorded review item per preparation check, saved as a canonical JSON preparation artifact.
/// </summary>
public sealed record SpecificationReviewPlan(string Schema, SpecificationKnowledgeContext Guidance, IReadOnlyList<SpecificationReviewItem> Items)
{
    private const string DomainId = "specification-review-plan", Query = "Requirements architecture evidence acceptance review";

    /// <summary>An empty plan against the current preparation guidance.</summary>
    public static SpecificationReviewPlan Create() =>
        new("torlavo.specification.review-plan.v1", SpecificationKnowledge.ForPreparation(Query), []);

    /// <summary>The saved plan of a snapshot, or null when none was saved.</summary>
    public static SpecificationReviewPlan? Read(SpecificationSnapshot snapshot) =>
        SpecificationPreparationArtifacts.Read<SpecificationReviewPlan>(snapshot, DomainId);

    /// <summary>
    /// The design basis a review item was prepared against: the hash of the contract, logical
    /// graph, constraints, physical plan and trace graph, so any change to them asks for review again.
    /// </summary>
    public static ArtifactHash Basis(DesignRevisionRoot root) => CanonicalDesignJson.ComputeHash(new object[]
        { root.DesignContract, root.LogicalDesignGraph, root.ConstraintSet, root.PhysicalDesignPlan, root.TraceGraph });

    /// <summary>The retained artifacts a review may cite: the authoritative inputs and captured evidence sources.</summary>
    public static IReadOnlyList<ArtifactRef> AvailableSources(SpecificationSnapshot snapshot) =>
        [.. snapshot.Root.AuthoritativeInputs.Select(input => input.Artifact)
            .Concat(SpecificationEvidence.Read(snapshot).Select(evidence => evidence.Source))
            .DistinctBy(CanonicalDesignJson.Serialize, StringComparer.Ordinal)];

    /// <summary>
    /// Checks a plan before saving: current guidance, at most one item per guidance check, prepared
    /// against this revision's basis, with bounded text, links to live objects and retained sources.
    /// </summary>
    public void ValidateEdit(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (Schema != "torlavo.specification.review-plan.v1" || Items is null)
            throw new ArgumentException("Unsupported preparation review plan.");
        SpecificationKnowledge.RequireExact(Guidance, Query);
        var basis = Basis(snapshot.Root);
        var live = snapshot.Root.EnumerateLiveStableIds().Select(id => id.ToString()).ToHashSet(StringComparer.Ordinal);
        var sources = AvailableSources(snapshot);
        if (Items.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() != Items.Count ||
            Items.Any(item => Guidance.Checks.All(check => check.Id != item.Id)))
            throw new ArgumentException("Record at most one review item for each preparation check.");
        foreach (var item in Items)
        {
            if (item.ReviewedBasis != basis)
                throw new ArgumentException("Review every item against the current design before saving.");
            foreach (var text in new[] { item.Owner, item.Conclusion, item.VerificationMethod, item.AcceptanceCriteria, item.TestAccess })
                if (text is null || text.Length > 8000) throw new ArgumentException("Keep review text within 8,000 characters.");
            if (string.IsNullOrWhiteSpace(item.Conclusion))
                throw new ArgumentException("Record a conclusion for each review item.");
            if (item.RelatedObjectIds is null || item.RelatedObjectIds.Count > 128 ||
                item.RelatedObjectIds.Distinct(StringComparer.Ordinal).Count() != item.RelatedObjectIds.Count ||
                item.RelatedObjectIds.Any(id => !live.Contains(id)))
                throw new ArgumentException("Link each review item to at most 128 distinct objects of this specification.");
            if (item.Sources is null || item.Sources.Count > 32 ||
                item.Sources.Any(source => source is null || !sources.Any(artifact => SpecificationMeasurement.SameSource(artifact, source.Artifact)) ||
                    source.Locator is null || source.Locator.Length > 1000 || source.Support is null || source.Support.Length > 4000))
                throw new ArgumentException("Cite up to 32 retained sources, each with a locator and the support it gives.");
        }
    }

    /// <summary>The canonical bytes saved as the review-plan artifact.</summary>
    public byte[] ExportBytes() => CanonicalDesignJson.SerializeToUtf8Bytes(this);
}
