/*
 * Edits one part's pin-capability review in a specification snapshot and lets the user request an
 * assisted draft from a captured source document, then copy chosen pin suggestions into the
 * editable rows. The constructor loads any saved capabilities, builds pin rows and source choices,
 * and restores earlier assistance records when the device basis still matches. A draft is kept
 * only if the form and the draft's input still match the query once the call finishes. Later
 * changes to the hashed form make the draft unapplicable. Applied drafts become assistance records
 * that switch the saved definition from "v1" to "v2", limited by count and by serialized size.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

public sealed class SpecificationPinCapabilityEditor : SpecificationViewForm
{
	private SpecificationReadableDocument _document;
	private string _pagesText = "1";
	private string _draftQuestion = "Identify documented pin functions, package restrictions, shared peripherals and any explicit permission to leave pins open.";
	private string _draftActivity = "Choose the pages containing the device's pin table. Suggestions stay outside your review until you select them.";
	/// <summary>
	/// Form hash taken when drafting started; CanApplyDraft compares it with the current FormBasis,
	/// so any later edit to the hashed fields blocks applying.
	/// </summary>
	private string _pendingBasis;
	/// <summary>
	/// Non-null only while a draft runs; IsDrafting derives from it, and the progress callback
	/// compares it by reference to ignore messages from an earlier run.
	/// </summary>
	private System.Threading.CancellationTokenSource _draftCancellation;
	private SpecificationPinCapabilityDraft _pendingDraft;
	private SpecificationDocumentExploration _pendingDocuments;

	public Func<SpecificationPinDraftQuery, IProgress<string>, System.Threading.CancellationToken, System.Threading.Tasks.Task<SpecificationPinCapabilityDraft>> DraftOperation { get; set; }
	public IReadOnlyList<SpecificationReadableDocument> ReadableSources { get; private set; } = Array.Empty<SpecificationReadableDocument>();
	private readonly List<SpecificationPinDraftUse> _assistance = new();
	private IReadOnlyList<SpecificationReadableDocument> _documents = Array.Empty<SpecificationReadableDocument>();
	/// <summary>
	/// Maps each evidence record hash to its source's content hash, both as strings, for
	/// AvailableDocument.
	/// </summary>
	private Dictionary<string, string> _sourceHashes = new();
	private SpecificationPinDraftChoice[] _draftChoices = Array.Empty<SpecificationPinDraftChoice>();

	public SpecificationReadableDocument DraftDocument { get => _document;
		// The equality check keeps a pending draft when the same document is assigned again.
		set { if (value == _document) return; Set(ref _document, value); ClearPending(); } }
	public string PagesText { get => _pagesText; set { Set(ref _pagesText, value); ClearPending(); } }
	public string DraftQuestion { get => _draftQuestion; set { Set(ref _draftQuestion, value); ClearPending(); } }
	public string DraftActivity { get => _draftActivity; private set => Set(ref _draftActivity, value); }
	public bool IsDrafting => _draftCancellation is not null;
	/// <summary>
	/// Requires the chosen document to be among ReadableSources, a non-blank device, a question of
	/// at most 4000 characters and a page list TryPages accepts.
	/// </summary>
	public bool CanDraft => !IsDrafting && DraftOperation != null && DraftDocument is not null
		&& ReadableSources.Contains(DraftDocument) && !string.IsNullOrWhiteSpace(Device)
		&& !string.IsNullOrWhiteSpace(DraftQuestion) && DraftQuestion.Length <= 4000
		&& TryPages() is not null;
	public SpecificationPinCapabilityDraft PendingDraft => _pendingDraft;
	public SpecificationDocumentExploration PendingDocuments => _pendingDocuments;
	public IReadOnlyList<SpecificationPinDraftChoice> DraftChoices => _draftChoices;
	public bool HasPendingDraft => _pendingDraft is not null;
	public IReadOnlyList<SpecificationPinDraftUse> Assistance => _assistance.AsReadOnly();
	/// <summary>
	/// The count check caps retained assistance at 16 uses.
	/// </summary>
	public bool CanApplyDraft => !IsDrafting && _pendingDraft is not null
		&& _pendingBasis == FormBasis() && _draftChoices.Any(choice => choice.Selected)
		&& _assistance.Count < 16;

	/// <summary>
	/// Runs last in the constructor because it needs Snapshot, PartId and Source; saved assistance
	/// is restored only when its device basis equals the current one.
	/// </summary>
	private void InitializeAssistance(SpecificationPinCapabilities previous) {
		_documents = new SpecificationReadableDocuments(Snapshot).Entries;
		_sourceHashes = SpecificationEvidence.Read(Snapshot)
			.ToDictionary(source => source.Record.EvidenceRecordHash.ToString(),
				source => source.Source.ContentHash.ToString());
		if (previous?.DeviceBasis == SpecificationPinCapabilities.Basis(Snapshot, PartId))
			_assistance.AddRange(previous.Assistance ?? Array.Empty<SpecificationPinDraftUse>());
		RefreshReadableSources();
	}

	/// <summary>
	/// A document is offered only when its evidence record points at the same content hash as the
	/// selected source; with no source selected the comparison is against null.
	/// </summary>
	private bool AvailableDocument(SpecificationReadableDocument source)
		=> _sourceHashes.TryGetValue(source.EvidenceHash, out var hash)
			&& hash == Source?.Artifact.ContentHash.ToString();

	private void SourceChanged() {
		// Drops assistance drafted from other content, so switching sources discards records tied
		// to the old document.
		_assistance.RemoveAll(use => use.Draft.Input.Source.ContentHash != Source?.Artifact.ContentHash);
		RefreshReadableSources();
		ClearPending();
		Changed(nameof(ReadableSources));
		Changed(nameof(DraftDocument));
		Changed(nameof(Assistance));
	}

	private void RefreshReadableSources() {
		ReadableSources = _documents.Where(AvailableDocument).ToArray();
		// Writes the field directly, bypassing the DraftDocument setter, so callers clear and
		// notify themselves.
		_document = ReadableSources.Count == 0 ? null : ReadableSources[0];
	}

	public async System.Threading.Tasks.Task DraftFromSourceAsync() {
		if (!CanDraft) return;
		var source = DraftDocument;
		var query = new SpecificationPinDraftQuery(PartId, Device, DraftQuestion,
			source.EvidenceHash, source.Document, TryPages());
		// Captured before the await, so edits made during drafting are detected below.
		var basis = FormBasis();
		ClearPending();
		// Drafting times out after two minutes; the source is disposed when the method returns,
		// after finally has cleared the field.
		using var cancellation = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));
		_draftCancellation = cancellation;
		NotifyDraft();
		try {
			var draft = await DraftOperation(query, new Progress<string>(message => {
				if (ReferenceEquals(_draftCancellation, cancellation) && !cancellation.IsCancellationRequested)
					DraftActivity = message;
			}), cancellation.Token);
			// Treats a cancellation that arrived just as the operation completed as a stop.
			cancellation.Token.ThrowIfCancellationRequested();
			draft.ValidateSource(Snapshot);
			// Example: the user changes pages from "1" to "1,2" while drafting; FormBasis differs
			// from the captured basis, so this throws and the message appears in DraftActivity.
			// Pages must match in the same order.
			if (basis != FormBasis() || draft.Input.RevisionHash != Snapshot.RevisionHash
				|| draft.Input.PartId != PartId || draft.Input.DeviceBasis
				!= SpecificationPinCapabilities.Basis(Snapshot, PartId)
				|| draft.Input.Device != Device || draft.Input.Question != query.Question
				|| draft.Input.Document != query.Document || draft.Input.EvidenceHash != query.EvidenceHash
				|| !draft.Input.Pages.Select(page => page.Lookup.Page.Value).SequenceEqual(query.Pages))
				throw new InvalidOperationException("The review or source selection changed. Draft again from the current form.");
			_pendingDraft = draft;
			_pendingBasis = basis;
			_pendingDocuments = draft.Documents;
			// Single throws if a suggestion names a pin with no row; the general catch shows that
			// message.
			_draftChoices = draft.Suggestions.Suggestions.Select(suggestion => new SpecificationPinDraftChoice(suggestion,
				Pins.Single(pin => pin.Pin.Id == suggestion.PinId))).ToArray();
			foreach (var choice in _draftChoices)
				choice.PropertyChanged += (_, _) => Changed(nameof(CanApplyDraft));
			DraftActivity = _draftChoices.Length == 0
				? "No supported pin suggestions were found. Inspect the questions and choose further source pages."
				: "Compare each quote with its suggested functions. Choose which pin lists to place in your editable review.";
		} catch (OperationCanceledException) {
			DraftActivity = "Drafting stopped. Your editable pin review is unchanged.";
		} catch (Exception ex) {
			// Any other failure is shown as activity text; the pending state stays cleared.
			DraftActivity = ex.Message;
		} finally {
			_draftCancellation = null;
			NotifyDraft();
		}
	}

	/// <summary>
	/// Does nothing when no draft is running.
	/// </summary>
	public void CancelDraft() => _draftCancellation?.Cancel();

	public void ApplyDraft() {
		if (!CanApplyDraft)
			throw new InvalidOperationException("Select suggestions from the current source draft before applying them.");
		var selected = _draftChoices.Where(choice => choice.Selected).ToArray();
		var use = new SpecificationPinDraftUse(_pendingDraft,
			selected.Select(choice => choice.Suggestion.PinId).ToArray());
		// Validation runs before any row is changed.
		SpecificationPinCapabilityDraft.ValidateUse(use);
		// The whole retained assistance, including this use, must serialize to at most 700000
		// UTF-8 bytes; otherwise the pending draft stays and nothing changes.
		if (System.Text.Encoding.UTF8.GetByteCount(TorlaVo.Core.Design.Serialization
			.CanonicalDesignJson.Serialize(_assistance.Append(use).ToArray())) > 700000) {
			DraftActivity = "These pages exceed the retained draft budget. Use fewer source pages; your review is unchanged.";
			return;
		}
		foreach (var suggestion in selected.Select(choice => choice.Suggestion))
			Pins.Single(pin => pin.Pin.Id == suggestion.PinId).Use(suggestion);
		_assistance.Add(use);
		ClearPending();
		Edited();
		Changed(nameof(Assistance));
		DraftActivity = "Selected suggestions are in the editable review. Check every pin and the document revision before saving.";
	}

	/// <summary>
	/// Hashes every field that drafting or saving depends on; Reviewed is left out, so ticking it
	/// does not invalidate a draft.
	/// </summary>
	private string FormBasis() => TorlaVo.Core.Design.Serialization.CanonicalDesignJson.ComputeHash(new
	{
		Device, DocumentRevision, Notes, Source = Source?.Artifact,
		Pins = Pins.Select(pin => pin.Build()).ToArray(), DraftDocument?.Document, PagesText, DraftQuestion
	}).ToString();

	/// <summary>
	/// Example: "3, 7" gives [3, 7]; "0", "3,3", "+4" or five entries give null. NumberStyles.None
	/// rejects signs and separators, and the text is limited to 40 characters.
	/// </summary>
	private int[] TryPages() {
		if (PagesText is null || PagesText.Length > 40) return null;
		var values = PagesText.Split(',', StringSplitOptions.TrimEntries);
		if (values.Length is < 1 or > 4) return null;
		var pages = new List<int>();
		foreach (var value in values) {
			if (!int.TryParse(value, System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture, out var page)
				|| page is < 1 or > 10000 || pages.Contains(page)) return null;
			pages.Add(page);
		}
		return pages.ToArray();
	}

	private void ClearPending() {
		_pendingDraft = null;
		_pendingDocuments = null;
		_pendingBasis = null;
		_draftChoices = Array.Empty<SpecificationPinDraftChoice>();
		NotifyDraft();
	}

	/// <summary>
	/// CanSave is included because a running draft blocks saving.
	/// </summary>
	private void NotifyDraft() {
		Changed(nameof(IsDrafting));
		Changed(nameof(CanDraft));
		Changed(nameof(CanSave));
		Changed(nameof(PendingDraft));
		Changed(nameof(HasPendingDraft));
		Changed(nameof(PendingDocuments));
		Changed(nameof(DraftChoices));
		Changed(nameof(CanApplyDraft));
	}

	/// <summary>
	/// Canonical JSON of the previously saved capabilities, or null; Problem compares against it to
	/// report that nothing changed.
	/// </summary>
	private readonly string _original;private string _device,_revision,_notes;private bool _reviewed;
	/// <summary>
	/// Message set by ReportProblem; it overrides the computed problem until the next edit.
	/// </summary>
	private string _saveProblem;
	private SpecificationReviewSourceChoice _source;
	private SpecificationPinCapabilityRow _selected;
	public SpecificationSnapshot Snapshot { get; }
	public DesignPartId PartId { get; }
	public string Title { get; }
	public string PreviousStatus { get; }
	public IReadOnlyList<SpecificationReviewSourceChoice> Sources { get; }
	public IReadOnlyList<SpecificationPinCapabilityRow> Pins { get; }
	public SpecificationPinCapabilityRow SelectedPin { get => _selected; set => Set(ref _selected, value); }
	public SpecificationReviewSourceChoice Source { get => _source; set {
 // SourceChanged runs first to refresh documents and drop stale assistance, then Edited resets the
 // review.
 if (value == _source) return; Set(ref _source, value); SourceChanged(); Edited(); Changed(nameof(SourceDetail)); } }
	public string SourceDetail => Source is null ? "Capture the datasheet in Project sources, then select it here."
		: $"{Source.Artifact.RelativePath} · {Source.Artifact.ContentHash}";
	public string Device { get => _device; set { Set(ref _device, value); Edited(); } }
	public string DocumentRevision { get => _revision; set { Set(ref _revision, value); Edited(); } }
	public string Notes { get => _notes; set { Set(ref _notes, value); Edited(); } }
	public bool Reviewed { get => _reviewed;set { Set(ref _reviewed, value); Changed(nameof(CanSave)); } }
	public bool CanSave => !IsDrafting && Reviewed && Problem.Length == 0;
	/// <summary>
	/// Rebuilt on every read; an empty string means the form can be saved. Only ArgumentException
	/// and InvalidDataException become messages, other exceptions propagate.
	/// </summary>
	public string Problem { get {
 if (_saveProblem != null) return _saveProblem; try { var pins=Definition(); pins.ValidateEdit(Snapshot);
			return TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(pins)==_original?"No capability changes to save.":"";} catch(Exception ex) when(ex is ArgumentException or InvalidDataException){return ex.Message;} } }
	public SpecificationPinCapabilities Build(){
 if(!CanSave) throw new InvalidOperationException("Complete and review the device's documented functions before saving.");
		return Definition();}
	/// <summary>
	/// A reported problem also withdraws the review tick.
	/// </summary>
	public void ReportProblem(string message) { _saveProblem = message; Reviewed = false; Changed(nameof(Problem)); }

	public SpecificationPinCapabilityEditor(SpecificationSnapshot snapshot, DesignPartId part)
	{
		Snapshot=snapshot;PartId=part;
		// Single throws if the part is not among the snapshot's electrical part views.
		var active=SpecificationElectricalPartView.Read(snapshot).Single(value=>value.Id==part);Title=active.Title;
		var previous=SpecificationPinCapabilities.Read(snapshot).SingleOrDefault(value=>value.PartId==part);
		_original=previous==null?null:TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(previous);
		// Device falls back from the saved value to the manufacturer part number, then to the
		// title.
		_device=previous?.Device??snapshot.Root.LogicalDesignGraph.Parts.Single(value=>value.Id==part).ManufacturerPartNumber??active.Title;
		_revision=previous?.DocumentRevision??"";_notes=previous?.Notes??"";
		Sources=SpecificationPinCapabilities.AvailableSources(snapshot).Select(source=>new SpecificationReviewSourceChoice(source,
			SpecificationEvidence.Read(snapshot).FirstOrDefault(item=>item.Source.ContentHash==source.ContentHash)?.Title)).ToArray();
		// Matched by canonical JSON of the artifact; null if the saved source is no longer
		// available.
		_source=previous==null?null:Sources.FirstOrDefault(source=>TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(previous.Source)
			==TorlaVo.Core.Design.Serialization.CanonicalDesignJson.Serialize(source.Artifact));
		Pins=active.Pins.Select(pin=>new SpecificationPinCapabilityRow(pin,previous?.Pins.SingleOrDefault(item=>item.PinId==pin.Id))).ToArray();
		// The first pin starts selected.
		if(Pins.Count==0)throw new ArgumentException("Select a device with retained physical pins.");_selected=Pins[0];
		// Any row edit withdraws the review and refreshes the derived state.
		foreach(var pin in Pins)pin.PropertyChanged+=(_,_)=>Edited();
		PreviousStatus=SpecificationPinCapabilityReview.Inspect(snapshot).SingleOrDefault(review=>review.Profile.PartId==part)?.Status
			??"Function support has not been reviewed against device documentation.";
		InitializeAssistance(previous);
	}
	/// <summary>
	/// Throws ArgumentException without a source, which Problem turns into its message.
	/// </summary>
	private SpecificationPinCapabilities Definition()=>new("torlavo.specification.pin-capabilities",
		_assistance.Count==0?"v1":"v2",PartId,SpecificationPinCapabilities.Basis(Snapshot,PartId),
		Device,DocumentRevision,Source?.Artifact??throw new ArgumentException("Select the exact retained device documentation."),Notes,
		Pins.Select(pin=>pin.Build()).ToArray(),_assistance.Count==0?null:_assistance.ToArray());
	private void Edited() { _saveProblem = null; Reviewed = false; Changed(nameof(Problem)); Changed(nameof(CanSave));
		Changed(nameof(CanDraft)); Changed(nameof(CanApplyDraft)); }
}

/// <summary>
/// Pairs one draft suggestion with its pin row for side-by-side comparison and selection.
/// </summary>
public sealed class SpecificationPinDraftChoice : SpecificationViewForm
{
	private readonly SpecificationPinCapabilityRow _selectedPin;
	private bool _selected;
	public SpecificationPinDraftChoice(SpecificationPinDraftSuggestion suggestion,
		SpecificationPinCapabilityRow before) {
		_selectedPin = before;
		Suggestion = suggestion;
		// Captured at construction, so it shows the row as it was before any suggestion was
		// applied.
		Current = "Current review: " + string.Join("; ",
			_selectedPin.Functions.Select(function => function.Function))
			+ (_selectedPin.MayLeaveOpen ? " · may remain open" : " · no open-pin permission");
	}
	public SpecificationPinDraftSuggestion Suggestion { get; }
	public string Title => "Pin " + _selectedPin.Pin.Number + " · " + Suggestion.Locator;
	public string Current { get; }
	/// <summary>
	/// Example: "GPIO · Input · Digital", with " · resource / mode / signal" appended only when a
	/// resource is given.
	/// </summary>
	public string Functions => string.Join("; ", Suggestion.Functions.Select(function =>
		function.Function + " · " + function.Direction + " · " + function.SignalType
		+ (function.Resource is null ? "" : " · " + function.Resource + " / "
			+ function.Mode + " / " + function.Signal)));
	public string OpenPolicy => Suggestion.MayLeaveOpen
		? "Proposed permission to leave this pin open — verify the cited condition."
		: "No permission to leave this pin open is proposed.";
	public bool Selected { get => _selected; set => Set(ref _selected, value); }
}
