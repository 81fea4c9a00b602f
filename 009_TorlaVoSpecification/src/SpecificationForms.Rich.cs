/*
 * Backs a form that records how one imported CAD observation is reconciled with the specification.
 * The constructor reads the saved reconciliation, or creates a new one, and indexes both the
 * latest observations and those retained from earlier reviews by key. Select and Discard call
 * Load, which resets the edit fields from the saved decision for that key. Pending edits are found
 * by comparing a JSON snapshot of the fields with the one taken at load, and that check gates both
 * switching selection and comparing. Build returns an updated reconciliation and leaves the one
 * this editor read unchanged.
 */
using System.ComponentModel;
using System.Text.Json;

namespace TorlaVo.Specification;
public sealed class SpecificationCadDecisionEditor : SpecificationViewForm {
  readonly SpecificationSnapshot _snapshot;
  readonly SpecificationCadReconciliation _saved;
  readonly Dictionary<string, SpecificationCadObservation> _current;
  readonly IReadOnlyDictionary<string, SpecificationCadObservation> _retained;
  readonly IReadOnlyList<SpecificationCadSource> _sources;
  SpecificationCadDecision? _original;
  SpecificationCadObservation? _observation;
  SpecificationObjectLinksEditor _links;
  string _originalForm;
  SpecificationCadDecisionChoice _outcome = SpecificationCadReconciliation.Outcomes[0];
  string _rationale = "";
  bool _confirmed;

  public IReadOnlyList<SpecificationCadDecisionChoice> Outcomes { get; } = SpecificationCadReconciliation.Outcomes;

  public SpecificationCadDecisionEditor(SpecificationSnapshot snapshot, IReadOnlyList<SpecificationCadObservation> observations, IReadOnlyList<SpecificationCadSource> sources) {
    _snapshot = snapshot;
    _saved = SpecificationCadReconciliation.Read(snapshot) ?? SpecificationCadReconciliation.Create();
    // ToDictionary throws if two observations share a key.
    _current = observations.ToDictionary(item => item.Key, StringComparer.Ordinal);
    _retained = _saved.RetainedObservations(snapshot.Root, snapshot.ExportFiles());
    _sources = sources;
    _links = new(Array.Empty<string>(), new SpecificationNavigation(snapshot).Nodes);
    Decisions = SpecificationCadReconciliation.Inspect(snapshot);
    _originalForm = Form();
  }

  public IReadOnlyList<SpecificationCadDecisionStatus> Decisions { get; }
  public SpecificationCadReviewComparison? Comparison { get; private set; }
  /// <summary>
  /// Comparing needs a recorded decision and no pending edits, because the comparison is built from
  /// the saved decision's observation key.
  /// </summary>
  public bool CanCompare => _original != null && !HasChanges;
  public SpecificationCadReviewComparison Compare(CancellationToken token = default) =>
    CanCompare ? SpecificationCadReviewComparison.Create(_snapshot, _original!.ObservationKey, token) :
      throw new InvalidOperationException("Select a recorded relationship and save or discard its pending edit before comparing.");
  public void ShowComparison(SpecificationCadReviewComparison comparison) {
    // Rejects a comparison whose revision or observation key no longer matches the current view,
    // or one that arrives while edits are pending.
    if (comparison.CurrentRevision != _snapshot.RevisionHash || comparison.ObservationKey != _original?.ObservationKey || HasChanges)
      throw new InvalidOperationException("The reconciliation view changed. Compare the selected relationship again.");
    Comparison = comparison;
    Changed(nameof(Comparison));
  }
  public SpecificationCadObservation? Observation => _observation;
  public SpecificationCadObservation? PreviousObservation => _original is null ? null : _retained.GetValueOrDefault(_original.ObservationKey);
  public SpecificationObjectLinksEditor Links => _links;
  /// <summary>
  /// A null outcome is ignored rather than stored.
  /// </summary>
  public SpecificationCadDecisionChoice Outcome { get => _outcome; set { if (value is not null) { Set(ref _outcome, value); Dirty(); } } }
  public string Rationale { get => _rationale; set { Set(ref _rationale, value); Dirty(); } }
  public bool Confirmed { get => _confirmed; set { Set(ref _confirmed, value); Dirty(); } }
  public bool HasSelection => _observation is not null;
  public bool HasChanges => Form() != _originalForm;
  /// <summary>
  /// Items that need review are not counted again as open actions.
  /// </summary>
  public string Summary => $"{Decisions.Count} recorded relationships · {Decisions.Count(item => item.NeedsReview)} need review · {Decisions.Count(item => !item.NeedsReview && item.ActionRequired)} have an open action.";
  /// <summary>
  /// Single throws unless exactly one inspected status carries this decision's key.
  /// </summary>
  public string Status => _original is null ? "Link this observation to the intended specification, then record your decision." : Decisions.Single(item => item.Decision.ObservationKey == _original.ObservationKey).Explanation;

  public void Select(string key) {
    // Reselecting the current key is allowed even with pending edits, and it changes nothing.
    if (HasChanges && _observation?.Key != key) throw new InvalidOperationException("Save or discard the reconciliation edit before selecting another observation.");
    if (_observation?.Key == key) return;
    Load(key);
  }
  public void Discard() => Load(_observation?.Key);

  void Load(string? key) {
    _original = _saved.Decisions.FirstOrDefault(item => item.ObservationKey == key);
    Comparison = null;
    Changed(nameof(Comparison));
    // An observation in the latest import takes precedence over a retained one with the same key.
    _observation = key is null ? null : _current.GetValueOrDefault(key) ?? _retained.GetValueOrDefault(key);
    _outcome = Outcomes.FirstOrDefault(item => item.Id == _original?.Outcome) ?? Outcomes[0];
    _rationale = _original?.Rationale ?? "";
    // Confirmation always starts cleared, so each save needs a fresh confirmation. Confirmed is
    // part of Form, so ticking it alone counts as a change and disables comparing.
    _confirmed = false;
    // The handler moves to the new links editor, so that link edits raise HasChanges and
    // CanCompare.
    _links.PropertyChanged -= LinksChanged;
    _links = new(_original?.RelatedObjectIds ?? Array.Empty<string>(), new SpecificationNavigation(_snapshot).Nodes);
    _links.PropertyChanged += LinksChanged;
    // The snapshot is taken after every field is reset, so HasChanges is false right after
    // loading.
    _originalForm = Form();
    Changed(nameof(Observation));
    Changed(nameof(Outcome));
    Changed(nameof(Rationale));
    Changed(nameof(Confirmed));
    Changed(nameof(PreviousObservation));
    Changed(nameof(Links));
    Changed(nameof(HasSelection));
    Changed(nameof(Status));
    Changed(nameof(HasChanges));
    Changed(nameof(CanCompare));
  }

  public SpecificationCadReconciliation Build() {
    if (_observation is null || !_confirmed) throw new InvalidOperationException("Review and confirm the observed CAD and linked specification intent before saving reconciliation.");
    // An observation still in the latest import takes its source from the supplied sources by
    // name, and exactly one must match. An observation known only from an earlier review reuses
    // the saved decision's source.
    var source = _current.ContainsKey(_observation.Key) ? _sources.Single(item => item.Name == _observation.SourceName) : _original!.Source;
    var decision = new SpecificationCadDecision(_observation.Key, source, _observation.SpanHash, Outcome.Id, Rationale, Links.Build(), SpecificationCadReconciliation.CadBasis(_snapshot), SpecificationCadReconciliation.IntentBasis(_snapshot.Root));
    // Any earlier decision for this key is replaced, and the list is kept in ordinal key order.
    // The with expression builds a new record, so _saved stays unchanged until another editor
    // reads the result.
    var file = _saved with { Decisions = _saved.Decisions.Where(item => item.ObservationKey != decision.ObservationKey).Append(decision).OrderBy(item => item.ObservationKey, StringComparer.Ordinal).ToArray() };
    file.ValidateEdit(_snapshot);
    return file;
  }

  public string DiscussionPrompt() {
    if (_observation is null) return "Help me reconcile the observed design with the intended specification.";
    var links = string.Join("; ", Links.SelectedObjects.Select(item => item.Kind + ": " + item.Label));
    var fields = _observation.Description;
    var saved = PreviousObservation?.Description ?? "No prior review recorded.";
    var presence = _current.ContainsKey(_observation.Key) ? "present" : "absent";
    // Each free-text part is cut to a fixed length (1500, 1000, 1000 and 2000 characters), which
    // keeps the prompt size bounded.
    return $"Help me reconcile {_observation.Label} from {_observation.Locator}. Observation in the latest import: {presence}. Selected source fields (preview): {fields[..Math.Min(1500, fields.Length)]}. Previously reviewed fields (preview): {saved[..Math.Min(1000, saved.Length)]}. Linked specification objects (preview): {links[..Math.Min(1000, links.Length)]}. Decision: {Outcome.Label}. Review status: {Status} Rationale (preview): {Rationale[..Math.Min(2000, Rationale.Length)]}. {Comparison?.DiscussionContext()} Propose any required specification change for my review; do not treat observed CAD or this decision as engineering approval.";
  }

  /// <summary>
  /// String equality on this serialization detects any change in outcome, rationale, confirmation
  /// or selected links.
  /// </summary>
  string Form() => JsonSerializer.Serialize(new { Outcome.Id, Rationale, Confirmed, Links = Links.Build() });
  void LinksChanged(object? sender, PropertyChangedEventArgs args) => Dirty();
  void Dirty() { Changed(nameof(HasChanges)); Changed(nameof(CanCompare)); }
}
