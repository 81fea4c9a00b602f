/*
 * Holds the editing state for one design decision taken from a specification snapshot. The editor
 * finds the decision card by id and builds child editors for alternatives, sources and design
 * inputs, plus environment and market editors when the card calls for them. At the end of
 * construction it stores the canonical JSON of the assembled choice, which is later used to detect
 * changes. Every child edit passes through Edited, which clears any reported save problem and the
 * Reviewed flag, so the user must confirm the review again before CanSave allows Build.
 * ReportProblem lets a caller show a save failure, which stays visible until the next edit.
 */
using System.Collections.ObjectModel;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// Holds one row of the input list, pairing an input with whether it is still available and its
/// tracking status text; only Selected can change after construction.
/// </summary>
public sealed class SpecificationDecisionInputEditor : SpecificationViewForm {
    private SpecificationDecisionInput _input;
    /// <summary>
    /// Holds the details captured when the input was linked; null means it was never linked to this
    /// choice.
    /// </summary>
    private string? _reviewedDetails;
    /// <summary>
    /// Holds details read for the current input, which take precedence over the input's own
    /// Details.
    /// </summary>
    private string? _currentDetails;
    private bool _selected;

    public SpecificationDecisionInputEditor(SpecificationDecisionInput input,
        bool selected, bool isAvailable, string state, string? reviewedDetails = null,
        bool readOnly = false, string? currentDetails = null
    ) {
        _input = input;
        _reviewedDetails = reviewedDetails; _currentDetails = currentDetails;
        _selected = selected;
        IsAvailable = isAvailable;
        State = state;
        IsReadOnly = readOnly;
    }

    public TorlaVo.Core.Design.Contracts.StableDesignId Id => _input.Id;
    public string Kind => _input.Kind;
    public string Label => _input.Label;
    public bool IsAvailable { get; }
    public string State { get; }
    public string? Issue => _input.Issue;
    public bool IsReadOnly { get; }
    public bool HasDetails => _input.Details is not null || _reviewedDetails is not null || _currentDetails is not null;
    public string ReviewedDetails => _reviewedDetails ?? "Not previously linked to this choice.";

    /// <summary>
    /// An unavailable row always shows the missing message, even when detail text exists; otherwise
    /// current text wins, then the input's Details, then the fallback.
    /// </summary>
    public string CurrentDetails => !IsAvailable ? "This input is no longer present in the viewed design."
        : _currentDetails ?? _input.Details ?? "No retained detail summary.";

    public string DetailsHint => Kind == "question" ? "This is recorded interview text. Linking an answer tracks later changes; it does not resolve the question or verify the answer."
        : "These are summaries of authored inputs. Inspect the full walkthrough or budget before reaffirming the choice.";

    /// <summary>
    /// Set raises PropertyChanged, and the decision editor treats that as an edit in
    /// InitializeInputs.
    /// </summary>
    public bool Selected { get => _selected; set => Set(ref _selected, value, nameof(Selected)); }
}

public sealed class SpecificationDecisionEditor : SpecificationViewForm {
    /// <summary>
    /// Holds the canonical JSON of the choice taken as the last constructor step; HasChanges
    /// compares the current choice against it.
    /// </summary>
    private readonly string _original;
    private readonly ObservableCollection<SpecificationDecisionAlternativeEditor> _alternatives;
    private string _status; private string _rationale; private string? _selectedKey; private bool _reviewed;
    private string? _saveProblem;
    private string _inputFilter = "";
    private IReadOnlyList<SpecificationDecisionInputEditor> _inputs = Array.Empty<SpecificationDecisionInputEditor>();
    public IReadOnlyList<SpecificationDecisionInputEditor> Inputs => _inputs;
    /// <summary>
    /// The pattern `is not &gt; 0` matches both a null context and a zero count, so environment
    /// cards with no tracked inputs get the environment message.
    /// </summary>
    public string ContextSummary => Card.IsEnvironment && (Card.Context?.Inputs.Count is not > 0)
        ? "Environmental requirements are tracked below; other design inputs can be linked separately."
        : Card.Context?.Summary ?? "No design inputs tracked for this choice.";
    public string TrackedInputSummary {
        get {
            // Counts selections across all rows, including ones hidden by the filter.
            var count = Inputs.Count(input => input.Selected);
            return count == 1 ? "1 design input selected for this review" : $"{count} design inputs selected for this review";
        }
    }
    public bool NeedsContextReview => Card.Context?.NeedsReview == true;
    /// <summary>
    /// Setting the filter recomputes the visible rows at once.
    /// </summary>
    public string InputFilter { get => _inputFilter; set { Set(ref _inputFilter, value, nameof(InputFilter)); FilterInputs(); } }
    public IReadOnlyList<SpecificationDecisionInputEditor> VisibleInputs => _visibleInputs;
    IReadOnlyList<SpecificationDecisionInputEditor> _visibleInputs = Array.Empty<SpecificationDecisionInputEditor>();
    void FilterInputs() {
        // A blank filter shows every row; otherwise the label, kind and both detail texts are
        // joined with spaces and matched case-insensitively, so "budget" matches a row whose
        // current details read "Budget summary".
        _visibleInputs = Inputs.Where(input => string.IsNullOrWhiteSpace(InputFilter)
            || (input.Label + " " + input.Kind + " " + input.CurrentDetails + " " + input.ReviewedDetails)
                .Contains(InputFilter, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Uses Changed rather than Edited, so filtering does not reset Reviewed.
        Changed(nameof(VisibleInputs));
    }
    void InitializeInputs() {
        // Currently available inputs come first, and each is preselected when a reviewed status
        // carries the same Id.
        var currentInputs = SpecificationDecisionContext.Available(Snapshot);
        var reviewed = Card.Context?.Inputs ?? Array.Empty<SpecificationDecisionInputStatus>();
        var questions = new SpecificationDecisionQuestionDetails(Snapshot);
        var rows = currentInputs.Select(input => {
            // SingleOrDefault throws if two reviewed entries share an Id.
            var status = reviewed.SingleOrDefault(value => value.Reviewed.Id == input.Id);
            // Status text falls back from the reviewed explanation to the input's issue to "Not
            // tracked yet"; reviewed details prefer question text read from the reviewed entry.
            return new SpecificationDecisionInputEditor(input, status is not null, true,
                status?.Explanation ?? input.Issue ?? "Not tracked yet", status is null ? null : questions.Read(status.Reviewed) ?? status.Reviewed.Details, IsReadOnly, questions.Read(input));
        }).ToList();
        // Reviewed inputs with no current counterpart are appended as selected but unavailable, so
        // Problem blocks saving until they are unlinked.
        rows.AddRange(reviewed.Where(input => input.Current is null)
            .Select(input => new SpecificationDecisionInputEditor(input.Reviewed, true, false,
                input.Explanation, questions.Read(input.Reviewed) ?? input.Reviewed.Details, IsReadOnly)));
        _inputs = rows.AsReadOnly();
        // Runs after _inputs is assigned so that VisibleInputs starts populated.
        FilterInputs();
        foreach (var input in _inputs)
            input.PropertyChanged += (_, _) => { Edited(nameof(Inputs)); Changed(nameof(TrackedInputSummary)); };
    }
    public string ProposalExplanation { get; private set; } = "";
    public SpecificationDecisionEditor(SpecificationSnapshot snapshot,
        TorlaVo.Core.Design.Contracts.DesignDecisionId id, bool readOnly = false) {
        Snapshot = snapshot; IsReadOnly = readOnly;
        // Single throws when no card, or more than one card, has this id.
        Card = SpecificationDecisions.Read(snapshot).Single(card => card.Id == id);
        _status = Card.Decision?.Status ?? "open"; _rationale = Card.Decision?.Rationale ?? "";
        _selectedKey = Card.Decision?.SelectedAlternativeKey;
        // Copies stored alternatives, or without a stored decision offers two template options
        // keyed option-1 and option-2.
        _alternatives = new(Card.Decision?.Alternatives.Select(option =>
                new SpecificationDecisionAlternativeEditor(option.Key, option.Summary ?? "", option.Tradeoffs ?? "")) ??
            [new("option-1", Card.Template.FirstOption, ""), new("option-2", Card.Template.SecondOption, "")]);
        Alternatives = new(_alternatives);
        // Maps each relative path to "Title · FileName" from its first evidence entry, comparing
        // paths ordinally.
        var titles = SpecificationEvidence.Read(snapshot).GroupBy(view => view.Source.RelativePath, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Title + " · " + group.First().FileName, StringComparer.Ordinal);
        // A source starts selected when its canonical JSON equals a stored provenance entry, which
        // compares the references structurally.
        Sources = SpecificationReviewPlan.AvailableSources(snapshot).Select(source => new SpecificationDecisionSourceEditor(
            source, Card.Decision?.Provenance.Any(prior => CanonicalDesignJson.Serialize(prior) == CanonicalDesignJson.Serialize(source)) == true,
            titles.GetValueOrDefault(source.RelativePath))).ToArray();
        // Selection flags are synced before ChildChanged is attached, so construction raises no
        // edits.
        foreach (var option in _alternatives) option.IsSelected = option.Key == _selectedKey;
        foreach (SpecificationViewForm item in _alternatives.Cast<SpecificationViewForm>().Concat(Sources)) item.PropertyChanged += ChildChanged;
        InitializeInputs();
        if (Card.IsEnvironment) {
            Environment = new(snapshot, Card, readOnly);
            Environment.PropertyChanged += (_, _) => Edited(nameof(Environment));
        }
        var topic = SpecificationMarketReview.MarketForTopic(Card.Template?.Key);
        if (topic is not null) {
            Market = new(topic, Card.MarketReview, Sources, readOnly);
            // Market notifications named Selected, Summary or Gaps do not count as edits; every
            // other property change does.
            Market.PropertyChanged += (_, args) => { if (args.PropertyName is not nameof(SpecificationStandardEditor.Selected)
                and not nameof(SpecificationStandardEditor.Summary) and not nameof(SpecificationStandardEditor.Gaps)) Edited(nameof(Market)); };
        }
        // Must come last so the snapshot includes every child editor's initial state.
        _original = CanonicalDesignJson.Serialize(Choice());
    }
    public SpecificationSnapshot Snapshot { get; }
    public SpecificationMarketEditor? Market { get; }
    public SpecificationEnvironmentEditor? Environment { get; }
    public void Explore(SpecificationDecisionProposal proposal, string rationale, string? explanation = null) {
        if (IsReadOnly) throw new InvalidOperationException("Return to the current draft to explore another choice.");
        // Validation runs before any state of this editor is changed.
        SpecificationDecisionProposal.Validate(Snapshot, new SpecificationIntakeSuggestion("explore-decision", Card.Id.ToString(), rationale, "User-reviewed comparison", null, Decision: proposal));
        // Detaches the old alternatives before clearing them, so they stop feeding edits.
        foreach (var option in _alternatives) option.PropertyChanged -= ChildChanged;
        _alternatives.Clear();
        foreach (var alternative in proposal.Alternatives) { var editor = new SpecificationDecisionAlternativeEditor(alternative.Key, alternative.Summary, alternative.Tradeoffs); editor.PropertyChanged += ChildChanged; _alternatives.Add(editor); }
        // Sets the fields directly, leaving no selection, an open status and cleared source links;
        // notifications are raised explicitly below.
        _selectedKey = null; _status = "open"; _rationale = rationale; ProposalExplanation = explanation ?? "";
        foreach (var source in Sources) source.Selected = false;
        // Edited goes last so that Reviewed and any save problem are reset.
        Changed(nameof(SelectedKey)); Changed(nameof(Status)); Changed(nameof(Rationale)); Changed(nameof(ProposalExplanation)); Changed(nameof(HasProposalExplanation)); Edited(nameof(Alternatives));
    }
    public bool HasProposalExplanation => !string.IsNullOrWhiteSpace(ProposalExplanation);
    bool ExplanationIncluded => HasProposalExplanation && Rationale.Contains(ProposalExplanation, StringComparison.Ordinal);
    /// <summary>
    /// The two texts are joined by a blank line; for example, the rationale "A" and the explanation
    /// "B" give "A\n\nB", and an empty rationale gives just "B".
    /// </summary>
    string CombinedReason => string.IsNullOrWhiteSpace(Rationale) ? ProposalExplanation : Rationale + "\n\n" + ProposalExplanation;
    public bool CanIncludeProposalExplanation => !IsReadOnly && HasProposalExplanation && !ExplanationIncluded && CombinedReason.Length <= 4000;
    public string ProposalExplanationStatus => ExplanationIncluded ? "Included in your reason; review it before saving."
        : CombinedReason.Length > 4000 ? "The combined reason exceeds 4,000 characters. Review and combine the text manually." : "AI proposal: review its claims and limits before including them.";
    /// <summary>
    /// Assigning through Rationale routes the change through Edited.
    /// </summary>
    public void IncludeProposalExplanation() { if (CanIncludeProposalExplanation) Rationale = CombinedReason; }
    public bool IsReadOnly { get; }
    public SpecificationDecisionCard Card { get; }
    public string Title => Card.Title;
    public string Prompt => Card.Prompt;
    public ReadOnlyObservableCollection<SpecificationDecisionAlternativeEditor> Alternatives { get; }
    public IReadOnlyList<SpecificationDecisionSourceEditor> Sources { get; }
    /// <summary>
    /// Both setters raise an edit only when the value actually differs.
    /// </summary>
    public string Status { get => _status; set { if (_status != value) { _status = value; Edited(nameof(Status)); } } }
    public string Rationale { get => _rationale; set { if (_rationale != value) { _rationale = value; Edited(nameof(Rationale)); } } }
    public string? SelectedKey {
        get => _selectedKey;
        set {
            if (_selectedKey == value) return;
            _selectedKey = value;
            // Keeps each alternative's IsSelected flag consistent with the key.
            foreach (var option in _alternatives) option.IsSelected = option.Key == value;
            Edited(nameof(SelectedKey));
        }
    }
    public static IReadOnlyList<string> Statuses { get; } = new[] { "open", "decided", "deferred" };
    /// <summary>
    /// Falls back to the open message when the key is null or matches no alternative.
    /// </summary>
    public string Selection => _alternatives.FirstOrDefault(option => option.Key == SelectedKey)?.Summary ?? "Your choice is still open";
    /// <summary>
    /// Reviewed is the user's confirmation; Edited clears it after any change.
    /// </summary>
    public bool Reviewed { get => _reviewed; set { Set(ref _reviewed, value, nameof(Reviewed)); Changed(nameof(CanSave)); } }
    /// <summary>
    /// True for a decision never saved, a context needing review, pending environment edits, a
    /// stale environment or market basis, or a choice whose JSON differs from the original.
    /// </summary>
    public bool HasChanges => Card.Decision is null || Card.Context?.NeedsReview == true || Environment?.HasChanges == true
        || (Card.EnvironmentReview is not null && !Card.EnvironmentBasisMatches)
        || (Card.MarketReview is not null && !Card.MarketBasisMatches) || _original != CanonicalDesignJson.Serialize(Choice());
    public bool CanAdd => !IsReadOnly && _alternatives.Count < 12;
    public bool CanSave => !IsReadOnly && Reviewed && HasChanges && Problem.Length == 0;

    public string SourceHint => Card.Template?.RequiresSource == true
        ? "Select retained applicability evidence for this market. Add documents in Project sources when needed."
        : "Optionally link retained evidence. Explain page references and what each source supports in your rationale.";

    public string Problem {
        get {
            // A reported save failure takes precedence until the next edit clears it.
            if (_saveProblem is not null) return _saveProblem;
            if (Card.Context?.IsSupported == false) return "This version cannot edit the decision's retained review context.";
            if (Inputs.Any(input => input.Selected && !input.IsAvailable)) return "Remove a missing input link or select its replacement before saving this review.";
            if (Inputs.FirstOrDefault(input => input.Selected && input.Issue is not null) is { } invalidInput) return invalidInput.Label + ": " + invalidInput.Issue;
            try {
                // Validation failures arrive as ArgumentException and their message becomes the
                // problem text.
                Choice().Validate();
                Environment?.Build().ValidateSelection(Snapshot);
                // A decided choice whose template requires a source needs at least one source,
                // counting both selected sources and market standard sources.
                return Status == "decided" && Card.Template?.RequiresSource == true && Choice().Sources.Count == 0
                    ? "Select the retained source used to review applicability for this market." : "";
            } catch (ArgumentException exception) {
                return exception.Message;
            }
        }
    }

    public void Select(SpecificationDecisionAlternativeEditor option) {
        if (!_alternatives.Contains(option)) throw new ArgumentException("Choose an alternative from this decision.");
        // Choosing an alternative also marks the decision as decided.
        SelectedKey = option.Key; Status = "decided";
    }

    /// <summary>
    /// A GUID in "N" format, 32 hex digits without hyphens, gives each added option a unique key.
    /// </summary>
    public void Add() { if (!CanAdd) return; var extra = new SpecificationDecisionAlternativeEditor("option-" + Guid.NewGuid().ToString("N"), "", ""); extra.PropertyChanged += ChildChanged; _alternatives.Add(extra); Edited(nameof(Alternatives)); }

    public void Remove(SpecificationDecisionAlternativeEditor option) {
        // At least one alternative is always kept, and an option not in the list is ignored.
        if (_alternatives.Count <= 1 || !_alternatives.Remove(option)) return; option.PropertyChanged -= ChildChanged;
        // Removing the selected option reverts the decision to open; Edited below raises the
        // remaining notifications.
        if (_selectedKey == option.Key) { _selectedKey = null; _status = "open"; Changed(nameof(SelectedKey)); Changed(nameof(Status)); }
        Edited(nameof(Alternatives));
    }

    public SpecificationDecisionChange Build() {
        if (!CanSave) throw new InvalidOperationException("Review the decision and complete the highlighted fields before saving.");
        return Choice();
    }

    /// <summary>
    /// Assigning through the Reviewed property also refreshes CanSave.
    /// </summary>
    public void ReportProblem(string message) { _saveProblem = message; Reviewed = false; Changed(nameof(Problem)); }

    /// <summary>
    /// Sources merge the selected links with market standard choices, deduplicated by canonical
    /// JSON; input ids are sorted ordinally so that row order cannot appear as a change.
    /// </summary>
    private SpecificationDecisionChange Choice() => new(Card.Id, Card.Title, Status,
        _alternatives.Select(option => option.Build()).ToArray(), SelectedKey, Rationale,
        Sources.Where(source => source.Selected).Select(source => source.Artifact)
        .Concat(Market?.Standards.Select(row => row.SourceChoice?.Artifact).OfType<TorlaVo.Core.Design.Artifacts.ArtifactRef>() ?? Array.Empty<TorlaVo.Core.Design.Artifacts.ArtifactRef>()).DistinctBy(CanonicalDesignJson.Serialize).ToArray(),
        Inputs.Where(input => input.Selected).Select(input => input.Id).ToArray()
            .OrderBy(id => id.ToString(), StringComparer.Ordinal).ToArray(), Market?.Build(), Environment?.Build());
    /// <summary>
    /// IsSelected changes are ignored because SelectedKey already records the edit.
    /// </summary>
    void ChildChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) { if (args.PropertyName != nameof(SpecificationDecisionAlternativeEditor.IsSelected)) Edited(nameof(Alternatives)); }

    /// <summary>
    /// Clears the save problem and Reviewed, then raises every property that depends on edited
    /// state.
    /// </summary>
    private void Edited(string property) { _saveProblem = null; _reviewed = false; Changed(property); Changed(nameof(Reviewed)); Changed(nameof(Selection)); Changed(nameof(HasChanges)); Changed(nameof(Problem)); Changed(nameof(CanSave)); Changed(nameof(CanAdd)); Changed(nameof(CanIncludeProposalExplanation)); Changed(nameof(ProposalExplanationStatus)); }
}
