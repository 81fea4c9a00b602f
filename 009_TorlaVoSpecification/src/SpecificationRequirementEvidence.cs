/*
 * Builds a filterable list of per-requirement evidence views from one specification snapshot. The
 * constructor reads the navigation nodes, evidence records, saved evaluations, review findings,
 * intake links and supporting inputs once, then joins them to each design-contract requirement by
 * its id. Setting Filter recomputes VisibleItems from Items and raises change notifications.
 * Summary counts over all of Items, whatever the current filter.
 */
namespace TorlaVo.Specification;

public sealed class SpecificationRequirementEvidence : SpecificationViewForm
{
    public SpecificationRequirementEvidence(SpecificationSnapshot snapshot)
    {
        Snapshot = snapshot;
        var navigation = new SpecificationNavigation(snapshot);
        // ToDictionary throws on a duplicate object id, and the later nodes[id] lookup throws if a
        // requirement has no navigation node.
        var nodes = navigation.Nodes.ToDictionary(node => node.Selection.ObjectId);
        var evidence = SpecificationEvidence.Read(snapshot);
        // Keyed by evidence record hash so each evidence record can find its saved evaluation; two
        // evaluations with the same hash make ToDictionary throw.
        var evaluations = SpecificationSavedEvaluation
            .Read(snapshot)
            .ToDictionary(value => value.Evidence.Record.EvidenceRecordHash.Value);
        var reviews = SpecificationReviewReport.Inspect(snapshot);
        var reconstruction = SpecificationCadIntakeLinks.Read(snapshot);
        var discussions = SpecificationDocumentIntakeLinks.Read(snapshot);
        var research = SpecificationResearchIntakeLinks.Read(snapshot);
        var supportingInputs = new SpecificationSupportingInputScope(snapshot);
        Items = snapshot.Root.DesignContract.Requirements.Select(requirement =>
        {
            var id = requirement.Id.Value;
            // An evidence record belongs to this requirement when any of its claims lists the
            // requirement id among its subjects.
            var observations = evidence
                .Where(value => value.Record.Claims.Any(claim => claim.SubjectIds.Contains(id)))
                .Select(value =>
                {
                    // With no saved evaluation, evaluation stays null and the checks fall back to
                    // an empty array.
                    evaluations.TryGetValue(value.Record.EvidenceRecordHash.Value, out var evaluation);
                    return new SpecificationRequirementObservation(value,
                        evaluation,
                        evaluation?.Report?.Requirements
                            .Where(check => check.Objects.Contains(id))
                            .ToArray()
                        ?? Array.Empty<SpecificationArtifactCheck>());
                })
                .ToArray();
            // Reviews are matched on the id's string form, and related nodes exclude those of kind
            // "requirement".
            return new SpecificationRequirementEvidenceItem(
                nodes[id],
                requirement.AcceptanceMethod ?? "Not recorded",
                requirement.Provenance,
                reviews.Where(review => review.Item?.RelatedObjectIds.Contains(id.ToString()) == true).ToArray(),
                navigation.Nodes.Where(node => node.Kind != "requirement" && node.RelatedRequirementIds.Contains(id)).ToArray(),
                observations)
            {
                ReconstructionSources = reconstruction.Where(link => link.ObjectId == id).ToArray(),
                DiscussionSources = discussions.Where(link => link.ObjectId == id).ToArray(),
                ResearchSources = research.Where(link => link.ObjectId == id).ToArray(),
                SupportingInputs = supportingInputs.ForObject(id)
            };
        }).ToArray();
        VisibleItems = Items;
    }

    public SpecificationSnapshot Snapshot { get; }
    public IReadOnlyList<SpecificationRequirementEvidenceItem> Items { get; }
    private string _filter = "All requirements";
    public IReadOnlyList<string> Filters { get; } =
    [
        "All requirements",
        "No current observation",
        "Needs renewed review",
        "Contradicting interpretations"
    ];
    public string Filter
    {
        get => _filter;
        set
        {
            // A value outside Filters is ignored, so _filter only ever holds one of the four
            // listed labels.
            if (!Filters.Contains(value)) return;
            Set(ref _filter, value, nameof(Filter));
            VisibleItems = FilterItems();
            // VisibleItems and IsEmpty are derived values, so their notifications are raised here
            // after the recompute.
            Changed(nameof(VisibleItems));
            Changed(nameof(IsEmpty));
        }
    }
    public IReadOnlyList<SpecificationRequirementEvidenceItem> VisibleItems { get; private set; }
    public bool IsEmpty => VisibleItems.Count == 0;
    /// <summary>
    /// Any other label, including "All requirements", falls to the default arm and keeps every
    /// item.
    /// </summary>
    private SpecificationRequirementEvidenceItem[] FilterItems() => Items.Where(item => Filter switch
    {
        "No current observation" => !item.HasCurrentObservation,
        "Needs renewed review" => item.NeedsRenewedReview,
        "Contradicting interpretations" => item.HasContradiction,
        _ => true
    }).ToArray();
    public string Summary => $"{Items.Count} requirements · {Items.Count(item => item.HasCurrentObservation)} with observations for this revision · {Items.Count(item => item.NeedsRenewedReview)} need renewed review";
}
