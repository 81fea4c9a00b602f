/*
 * Holds the editing state for adding or changing one supporting input of a specification snapshot.
 * The constructor reads the existing inputs and turns each evidence record into a selectable
 * source, then Reset loads the chosen input, or a blank one, into private fields and a fresh links
 * editor. Reset also stores the form's canonical JSON so HasChanges can compare against it. Every
 * setter that alters the form calls Dirty, which drops any preview and review. Saving therefore
 * needs PreparePreview, then Reviewed set to true, then Build while the form is still unchanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TorlaVo.Core.Base;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.Specification;

public sealed class SpecificationSupportingInputEditor : SpecificationViewForm
{
    private SpecificationSupportingInput _selected;
    private SpecificationSupportingSourceChoice _source;
    private Guid _id;
    private bool _reviewed;
    /// <summary>
    /// The change captured by the last successful PreparePreview; Dirty clears it, and Build
    /// returns it only while the current form still serializes to the same JSON.
    /// </summary>
    private SpecificationSupportingInputChange _previewed;
    /// <summary>
    /// _original is the canonical JSON of the form as Reset left it; HasChanges compares Form()
    /// against it.
    /// </summary>
    private string _title = "", _kind = "Reference document", _rationale = "", _original = "";
    private bool _isSupplied = true;
    public IReadOnlyList<string> Kinds { get; } = SpecificationSupportingInputs.Kinds;

    public SpecificationSupportingInputEditor(SpecificationSnapshot snapshot)
    {
        Snapshot = snapshot;
        Items = SpecificationSupportingInputs.Read(snapshot).Items;
        // Each choice is keyed by its evidence record hash string; the label joins title, file
        // name and characters 7 to 14 of the content hash string.
        Sources = [
            ..SpecificationEvidence.Read(snapshot).Select(view => new SpecificationSupportingSourceChoice(
                view.Record.EvidenceRecordHash!.Value.ToString(), $"{view.Title} · {view.FileName} · {view.Source.ContentHash.ToString()[7..15]}", view.Source)) ];
        Reset(null);
    }

    public SpecificationSnapshot Snapshot { get; }
    public IReadOnlyList<SpecificationSupportingInput> Items { get; }
    public IReadOnlyList<SpecificationSupportingSourceChoice> Sources { get; }
    public SpecificationObjectLinksEditor Links { get; private set; }
    public SpecificationSupportingInput Selected
    {
        get => _selected;
        set
        {
            // While the form has unsaved changes the selection does not move; only a notification
            // for Selected is raised. A value that is neither null nor one of Items is ignored.
            if (HasChanges) Changed(nameof(Selected));
            else if (value != _selected && (value is null || Items.Contains(value))) { _selected = value; Reset(value); }
        }
    }
    public SpecificationSupportingSourceChoice Source
    {
        get => _source;
        set { if (value != _source && (value is null || Sources.Contains(value))) { _source = value; Dirty(); } }
    }
    public string Title { get => _title; set { if (_title != value) { _title = value; Dirty(); } } }
    public string Kind
    {
        get => _kind;
        // Only values listed in Kinds are accepted; any other assignment leaves Kind as it was.
        set { if (_kind != value && Kinds.Contains(value)) { _kind = value; Dirty(); } }
    }
    public string Rationale { get => _rationale; set { if (_rationale != value) { _rationale = value; Dirty(); } } }
    public bool IsSupplied { get => _isSupplied; set { if (_isSupplied != value) { _isSupplied = value; Dirty(); } } }
    /// <summary>
    /// Reviewed can only become true while a preview exists, so setting it before PreparePreview
    /// leaves it false.
    /// </summary>
    public bool Reviewed { get => _reviewed; set { _reviewed = value && HasPreview; Changed(string.Empty); } }
    public bool HasChanges => Form() != _original;
    /// <summary>
    /// Previewing requires unsaved changes, a chosen source, a non-blank title and rationale, and
    /// at least one linked object.
    /// </summary>
    public bool CanPreview => HasChanges && Source is not null && !string.IsNullOrWhiteSpace(Title)
        && !string.IsNullOrWhiteSpace(Rationale) && Links.Build().Count > 0;
    public bool HasPreview => Preview is not null;
    public bool CanSave => CanPreview && Reviewed && HasPreview;
    public SpecificationSupportingInputPreview Preview { get; private set; }

    public void New()
    {
        if (HasChanges) throw new InvalidOperationException("Save or discard this supporting-input change before starting another.");
        Reset(null);
    }
    public void Discard() => Reset(Selected);

    public void PreparePreview()
    {
        // Dirty runs before validation, so a rejected attempt also leaves no earlier preview or
        // review behind.
        Dirty();
        if (!CanPreview) throw new InvalidOperationException("Choose a source, name its role, link affected objects and explain the selection.");
        var change = Change();
        var edit = SpecificationEdit.SetSupportingInput(Snapshot, Snapshot.RevisionHash, change, "source-selection-preview");
        // The change is applied to a copy of the snapshot, and the edited input is read back by
        // _id; Single throws if it is not there exactly once.
        var item = SpecificationSupportingInputs.Read(edit.After).Items.Single(item => item.Id == _id);
        var dependencies = new SpecificationSupportingInputScope(edit.After);
        var impact = new List<string>();
        var evidence = SpecificationEvidence.Read(Snapshot);
        // Impact on captures and rebind checks is gathered only when an existing input gets a
        // different source or is marked unavailable; a brand-new input skips this block.
        if (Selected is not null && (!IsSupplied || !SpecificationMeasurement.SameSource(Selected.Source, item.Source))) {
            impact.AddRange(evidence.Where(view => dependencies.Replacing(view.Source, view.Record.Claims
                .SelectMany(claim => claim.SubjectIds).Select(id => id.ToString())).Any(input => input.Id == _id))
                .Select(view => $"Source interpretation needs review: {view.Title}"));
            var plan = SpecificationReviewPlan.Read(Snapshot);
            impact.AddRange((plan?.Items ?? []).Where(item => item.Sources.Any(source => dependencies.Replacing(
                source.Artifact, item.RelatedObjectIds).Any(input => input.Id == _id)))
                .Select(item => "Rebind preparation review: " + plan.Guidance.Checks.Single(check => check.Id == item.Id).Question));
        }
        var navigation = new SpecificationNavigation(Snapshot);
        // Linked ids that match no navigation node are dropped by OfType rather than reported.
        impact.AddRange(item.RelatedObjectIds.Select(id => navigation.Nodes.FirstOrDefault(node => node.Selection.ObjectId.ToString() == id))
            .OfType<SpecificationNode>().Select(node => $"Review linked {node.Kind}: {node.Label}"));
        if (evidence.Count > 0) impact.Add(
            $"The successor retains all {evidence.Count} existing captures in their original context; their interpretation needs review against the new specification revision.");
        impact.Add("Existing run plans and frozen baselines keep their original sources. Prepare a new reviewed baseline for subsequent generation.");
        SpecificationBomComparison comparison = null;
        var prior = Selected;
        // A BOM field comparison is made only when both the prior and the edited input are BOM and
        // their sources differ. If the prior source is no longer among Sources, no comparison is
        // made.
        if (prior is { Kind: "BOM" } && Kind == "BOM" && !SpecificationMeasurement.SameSource(prior.Source, item.Source))
        {
            var current = Sources.FirstOrDefault(source => SpecificationMeasurement.SameSource(source.Source, prior.Source));
            // An InvalidDataException from the comparison becomes an impact line instead of
            // aborting the preview.
            if (current is not null) try { comparison = SpecificationBomComparison.Compare(
                Snapshot, current.EvidenceHash, Source.EvidenceHash); }
            catch (InvalidDataException exception) { impact.Add("BOM field comparison unavailable: " + exception.Message); }
        }
        var preview = new SpecificationSupportingInputPreview(IsSupplied
            ? Title + " → " + item.FileName : Title + " → unavailable; retain the last selected source in history",
            impact.ToArray(), comparison)
            { DependencyPaths = dependencies.Describe(_id) };
        _previewed = change;
        Preview = preview;
        Changed(string.Empty);
    }

    public SpecificationSupportingInputChange Build()
    {
        // Re-serializing the current form guards against edits made after previewing, so the
        // returned change is exactly the one whose impact was shown.
        if (!CanSave || _previewed is null || CanonicalDesignJson.Serialize(Change())
            != CanonicalDesignJson.Serialize(_previewed))
            throw new InvalidOperationException("Review the exact supporting-input change and its impact before saving.");
        return _previewed;
    }

    /// <summary>
    /// With no source chosen, the evidence hash is encoded as an empty string.
    /// </summary>
    private SpecificationSupportingInputChange Change() => new(
        _id, Title, Kind, Source?.EvidenceHash ?? "", IsSupplied, Rationale, Links.Build());
    private string Form() => CanonicalDesignJson.Serialize(Change());

    private void Reset(SpecificationSupportingInput selected)
    {
        // The old links editor is unsubscribed before being replaced, so its later events can no
        // longer dirty this form.
        if (Links is not null) Links.PropertyChanged -= LinksChanged;
        // A new input gets a fresh Guid here, so each Reset(null) starts a distinct input.
        _selected = selected; _id = selected?.Id ?? Guid.NewGuid();
        _title = selected?.Title ?? ""; _kind = selected?.Kind ?? "Reference document";
        _rationale = selected?.Rationale ?? ""; _isSupplied = selected?.IsSupplied ?? true;
        // If the stored source of the selected input matches no entry in Sources, _source stays
        // null and CanPreview is false until a source is chosen.
        _source = selected is null ? null : Sources.FirstOrDefault(source => SpecificationMeasurement.SameSource(source.Source, selected.Source));
        var options = new SpecificationNavigation(Snapshot).Nodes.Where(node =>
            node.Kind is "module" or "requirement" or "question").ToArray();
        // A new input links by default to the first module without a parent; First throws if the
        // graph has no such module.
        Links = new(selected?.RelatedObjectIds ?? [Snapshot.Root.LogicalDesignGraph.Modules
            .First(module => module.ParentModuleId is null).Id.ToString()], options);
        Links.PropertyChanged += LinksChanged;
        // _original is taken only after every field and the links are set, so a freshly loaded
        // form has no changes.
        _original = Form(); Dirty();
    }
    private void LinksChanged(object sender, PropertyChangedEventArgs args) => Dirty();
    private void Dirty()
    {
        // Every form change invalidates the preview, the review flag and the captured change
        // together.
        Preview = null; _reviewed = false; _previewed = null; Changed(string.Empty);
    }
}
