/*
 * Builds a review editor over a specification snapshot. The constructor wraps each inspected
 * status in an item editor, and all items share one list of source choices. Build gathers the
 * items' results into a plan and validates it against the same snapshot. Any item property change
 * is re-announced as a HasChanges change.
 */
namespace TorlaVo.Specification;

/// <summary>A complete reviewed-specification editing flow from inspection to reviewed file.</summary>
/// <remarks>The editor is UI-neutral. It owns row-level decisions and validates the final review plan
/// before returning it.</remarks>
public sealed class SpecificationReviewEditor : SpecificationViewForm
{
    public SpecificationReviewEditor(SpecificationSnapshot snapshot)
    {
        Snapshot = snapshot;
        IReadOnlyList<SpecificationEvidenceView> observations = SpecificationEvidence.Read(snapshot);
        // Each available source is labelled "Title · FileName" from the first evidence view with
        // the same source, and gets no label when none matches.
        SpecificationReviewSourceChoice[] choices = SpecificationReviewPlan.AvailableSources(snapshot)
            .Select(artifact =>
            {
                SpecificationEvidenceView? source = observations
                    .FirstOrDefault(view => SpecificationMeasurement.SameSource(view.Source, artifact));
                return new SpecificationReviewSourceChoice(artifact,
                    source is null ? null : source.Title + " · " + source.FileName);
            }).ToArray();
        Items = SpecificationReviewReport.Inspect(snapshot)
            .Select(status => new SpecificationReviewItemEditor(snapshot, status, choices)).ToArray();
        // Inspect must yield at least one status, because indexing an empty array throws.
        _selected = Items[0];
        foreach (SpecificationReviewItemEditor item in Items)
            item.PropertyChanged += (_, _) => Changed(nameof(HasChanges));
    }

    public SpecificationSnapshot Snapshot { get; }
    public IReadOnlyList<SpecificationReviewItemEditor> Items { get; }
    /// <summary>
    /// Null assignments are ignored, so Selected keeps its last item.
    /// </summary>
    public SpecificationReviewItemEditor Selected { get => _selected; set { if (value is not null) Set(ref _selected, value, nameof(Selected)); } }
    private SpecificationReviewItemEditor _selected;
    public bool HasChanges => Items.Any(item => item.HasChanges);

    public SpecificationReviewPlan Build()
    {
        SpecificationReviewPlan plan = SpecificationReviewPlan.Create() with
        {
            Items = Items.Select(item => item.Build()).OfType<SpecificationReviewItem>().ToArray()
        };
        plan.ValidateEdit(Snapshot);
        return plan;
    }
}
