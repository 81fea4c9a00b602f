/*
 * Provides view models for editing one prepared review item and its source references. A source
 * editor lets the user pick a source from a fixed list of choices instead of typing its
 * identifier. The item editor takes a JSON snapshot of its form when constructed and reports
 * HasChanges by comparing the current form with it. Every setter, link edit and source edit raises
 * HasChanges through Dirty. Build then turns the form into a saved item, returns the unchanged
 * saved item, or returns null to drop it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.DigitalTwin;

namespace TorlaVo.Specification;

/// <summary>Source selection without typing artifact identifiers.</summary>
public sealed class SpecificationReviewSourceEditor : SpecificationViewForm
{
    private SpecificationReviewSourceChoice? _selected;
    private string _locator;
    private string _support;
    public SpecificationReviewSourceEditor(IReadOnlyList<SpecificationReviewSourceChoice> choices, SpecificationReviewSource? source = null)
    {
        Choices = choices;
        // The saved source is matched against the current choices with SameSource. If nothing
        // matches, Selected stays null and Build fails until the user picks a current source.
        _selected = source is null ? null : choices.FirstOrDefault(choice => SpecificationMeasurement.SameSource(choice.Artifact, source.Artifact));
        _locator = source?.Locator ?? "";
        _support = source?.Support ?? "";
    }
    public IReadOnlyList<SpecificationReviewSourceChoice> Choices { get; }
    public SpecificationReviewSourceChoice? Selected { get => _selected; set => Set(ref _selected, value); }
    public string Locator { get => _locator; set => Set(ref _locator, value); }
    public string Support { get => _support; set => Set(ref _support, value); }
    public SpecificationReviewSource Build()
    {
        // Build fails without a selection. Locator and Support are passed through as typed,
        // including empty strings.
        ArtifactRef artifact = (Selected?.Artifact) ?? throw new InvalidOperationException("Choose a current retained source for each reference.");
        return new SpecificationReviewSource(artifact, Locator, Support);
    }
}

/// <summary>Focused editor for one prepared review item; listed and confirmed are deliberately separate.</summary>
public sealed class SpecificationReviewItemEditor : SpecificationViewForm
{
    private readonly SpecificationSnapshot _snapshot;
    private readonly SpecificationReviewItem? _saved;
    private readonly IReadOnlyList<SpecificationReviewSourceChoice> _sourceChoices;
    private readonly ObservableCollection<SpecificationReviewSourceEditor> _sources;
    private readonly string _original;
    private bool _include, _confirmed;
    private string _owner, _conclusion, _verificationMethod, _acceptanceCriteria, _testAccess;
    public SpecificationReviewItemEditor(SpecificationSnapshot snapshot, SpecificationReviewStatus status, IReadOnlyList<SpecificationReviewSourceChoice> sourceChoices)
    {
        _snapshot = snapshot; _saved = status.Item; _sourceChoices = sourceChoices; Status = status;
        // Include starts on only when a saved item exists, so a new item is not recorded until the
        // user opts in.
        _include = _saved is not null; _owner = _saved?.Owner ?? ""; _conclusion = _saved?.Conclusion ?? "";
        // Without a saved item, the verification method defaults to the method of the check being
        // reviewed.
        _verificationMethod = _saved?.VerificationMethod ?? status.Check.VerificationMethod;
        _acceptanceCriteria = _saved?.AcceptanceCriteria ?? ""; _testAccess = _saved?.TestAccess ?? "";
        Links = new(_saved?.RelatedObjectIds ?? Array.Empty<string>(), new SpecificationNavigation(snapshot).Nodes);
        // Link edits are not covered by the setters below, so this handler keeps HasChanges
        // current for them.
        Links.PropertyChanged += (_, _) => Changed(nameof(HasChanges));
        _sources = new((_saved?.Sources ?? Array.Empty<SpecificationReviewSource>()).Select(source => new SpecificationReviewSourceEditor(sourceChoices, source)));
        foreach (SpecificationReviewSourceEditor source in _sources) Observe(source);
        // The baseline is taken after every field and source editor is set up, so HasChanges
        // starts false.
        Sources = new(_sources); _original = Form();
    }
    public SpecificationReviewStatus Status { get; }
    public string Title => Status.Check.Id;
    public SpecificationObjectLinksEditor Links { get; }
    public ReadOnlyObservableCollection<SpecificationReviewSourceEditor> Sources { get; }
    /// <summary>
    /// This compares whole serialized forms, so an edit that is undone, such as ticking Confirmed
    /// and unticking it, reports no change.
    /// </summary>
    public bool HasChanges => Form() != _original;
    public bool Include { get => _include; set { Set(ref _include, value); Dirty(); } }
    public bool Confirmed { get => _confirmed; set { Set(ref _confirmed, value); Dirty(); } }
    public string Owner { get => _owner; set { Set(ref _owner, value); Dirty(); } }
    public string Conclusion { get => _conclusion; set { Set(ref _conclusion, value); Dirty(); } }
    public string VerificationMethod { get => _verificationMethod; set { Set(ref _verificationMethod, value); Dirty(); } }
    public string AcceptanceCriteria { get => _acceptanceCriteria; set { Set(ref _acceptanceCriteria, value); Dirty(); } }
    public string TestAccess { get => _testAccess; set { Set(ref _testAccess, value); Dirty(); } }
    public void AddSource()
    {
        // At most 32 sources are allowed, so adding a 33rd throws. A new source starts unselected.
        if (_sources.Count >= 32) throw new InvalidOperationException("A review item supports at most 32 source references.");
        var source = new SpecificationReviewSourceEditor(_sourceChoices); Observe(source); _sources.Add(source); Dirty();
    }
    public void RemoveSource(SpecificationReviewSourceEditor source)
    {
        // An editor that is not in the list is ignored. A removed editor is unsubscribed so its
        // later edits no longer mark this item dirty.
        if (_sources.Remove(source)) { source.PropertyChanged -= SourceChanged; Dirty(); }
    }
    internal SpecificationReviewItem? Build()
    {
        // An untouched form returns the saved item as is, which may be null, without requiring
        // Confirmed.
        if (!HasChanges) return _saved;
        if (!Include)
        {
            // With Include off, null means the saved item is removed. A new item that was edited
            // but not included is rejected instead.
            if (_saved is null) throw new InvalidOperationException("Select Record this review item to save its prepared content.");
            return null;
        }
        if (!Confirmed) throw new InvalidOperationException("Confirm that you reviewed this item against the current design and source references before saving.");
        // Each source must have a selection, or its Build throws. The basis is taken from the
        // snapshot this editor was opened with.
        return new SpecificationReviewItem(Title, Owner, Conclusion, VerificationMethod, AcceptanceCriteria, TestAccess, Links.Build(),
            Sources.Select(source => source.Build()).ToArray(), SpecificationReviewPlan.Basis(_snapshot.Root));
    }
    private void Observe(SpecificationReviewSourceEditor source) => source.PropertyChanged += SourceChanged;
    private void SourceChanged(object? sender, PropertyChangedEventArgs args) => Dirty();
    private void Dirty() => Changed(nameof(HasChanges));
    /// <summary>
    /// Sources are compared by their selected artifact, not by the choice object, so the same
    /// artifact in a new choice instance does not count as a change.
    /// </summary>
    private string Form() => System.Text.Json.JsonSerializer.Serialize(new
    {
        Include, Confirmed, Owner, Conclusion, VerificationMethod, AcceptanceCriteria, TestAccess, Links = Links.Build(),
        Sources = _sources.Select(source => new { selected = source.Selected?.Artifact, source.Locator, source.Support }).ToArray()
    });
}
