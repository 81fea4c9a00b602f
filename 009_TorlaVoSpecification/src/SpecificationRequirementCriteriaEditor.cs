/*
 * Edits the acceptance method and single numeric measurement for a requirement already in the
 * snapshot, then returns them as a criteria change once the user marks the review done. Any edit
 * to the acceptance text or measurement clears that review flag. An optional drafting step sends
 * the statement, acceptance method and note to a supplied asynchronous operation and lists the
 * targets it extracts. The user can copy one target into the measurement fields. A hash of the
 * form taken before drafting must still match before a target is offered or used. Rebase moves the
 * user's edits onto an editor for another destination requirement.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Requirements;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>Bounded form overlay for existing intake-requirement criteria; never creates requirements.</summary>
public sealed class SpecificationRequirementCriteriaEditor : SpecificationViewForm
{
    string _acceptanceMethod;
    bool _reviewed;
    readonly bool _hadNumeric;
    public const string NumericIntentHelp = "Nominal is the intended operating target. Enter a range only when both bounds are known; leave an unknown nominal blank. Keep one-sided limits (such as at most 3 s) in the wording and acceptance method. This numeric form cannot check those limits; do not invent a missing bound.";

    public SpecificationRequirementCriteriaEditor(SpecificationSnapshot snapshot, SpecificationIntakeSuggestion suggestion)
    {
        var criteria = suggestion.Requirement ?? throw new ArgumentException("Choose a requirement criteria proposal.", nameof(suggestion));
        criteria.Validate(snapshot, suggestion);
        // If no requirement in the contract has the suggested target id, a requirement is built
        // from the package id, the kind "functional" and the suggestion text, so the fields below
        // still have defaults to read.
        var requirement = snapshot.Root.DesignContract.Requirements.SingleOrDefault(requirement => requirement.Id.ToString() == suggestion.TargetId)
            ?? new(DesignRequirementId.Derive(snapshot.Root.PackageId, IdentityScope.ForPackage(snapshot.Root.PackageId), new("criteria-form")), "functional", suggestion.Text);
        PreviousAcceptance = requirement.AcceptanceMethod ?? "No acceptance method recorded.";
        _acceptanceMethod = criteria.AcceptanceMethod ?? requirement.AcceptanceMethod ?? "";
        // Records whether the requirement already had a numeric measurement. Build uses this to
        // send a change even when the measurement is now disabled, so the existing limit can be
        // removed.
        _hadNumeric = SpecificationMeasurement.Read(requirement) is not null;
        HasExistingCadMapping = SpecificationMeasurement.Read(requirement)?.CadCheck is not null;
        Measurement = new(requirement);
        // The proposal's measurement change replaces the requirement's values. A change without
        // input switches the measurement off.
        if (criteria.Measurement is { } change)
        {
            Measurement.Enabled = change.Input is not null;
            if (change.Input is { } input)
            {
                Measurement.Quantity = RequirementSchemaCatalog.GetRequired(input.RuleId).AnchorKey;
                Measurement.Unit = input.Unit;
                Measurement.Subject = input.Subject;
                Measurement.Condition = input.Condition;
                Measurement.Value = Format(input.Value);
                Measurement.Minimum = Format(input.Minimum);
                Measurement.Maximum = Format(input.Maximum);
            }
        }
        Measurement.PropertyChanged += (_, args) =>
        {
            // Review and change-tracking notices are ignored here. The Reviewed setter copies its
            // value into Measurement, and reacting to that echo would clear the flag right after
            // it is set.
            if (args.PropertyName is not nameof(Reviewed) and not nameof(Measurement.HasChanges))
            {
                InvalidateReview();
                Changed(nameof(MappingNotice));
            }
        };
        // These baselines are taken after the proposal is applied. Rebase compares against them to
        // carry over only what the user edited.
        _initialAcceptance = AcceptanceMethod;
        _initialNumeric = NumericDraft();
    }

    public SpecificationMeasurementEditor Measurement { get; }
    public bool HasExistingCadMapping { get; }
    public string MappingNotice => Measurement.Enabled
        ? "The existing CAD mapping is retained. Changed criteria may need a separate mapping review in the requirement editor."
        : "Removing this numeric limit also removes its CAD measurement mapping. Frozen history keeps the original.";
    public string PreviousAcceptance { get; }
    public string AcceptanceMethod
    {
        get => _acceptanceMethod;
        // The equality check stops an assignment of the same text from clearing the review.
        set { if (_acceptanceMethod != value) { Set(ref _acceptanceMethod, value); InvalidateReview(); } }
    }
    public bool Reviewed
    {
        get => _reviewed;
        set
        {
            Set(ref _reviewed, value);
            // The flag is copied only when the measurement is supported, so an unsupported payload
            // keeps its own state.
            if (Measurement.Supported) Measurement.Reviewed = value;
        }
    }

    public void InvalidateReview()
    {
        // Clearing the review also forces the user to confirm again after any target is applied.
        Reviewed = false;
        Changed(nameof(CanUseTarget));
    }

    public SpecificationRequirementCriteria Build()
    {
        if (IsDraftingTargets) throw new InvalidOperationException("Finish or cancel the target draft before accepting this requirement.");
        if (!Reviewed) throw new InvalidOperationException("Review the requirement wording, acceptance method and numeric intent before accepting.");
        // The measurement change is built only for a supported measurement that is enabled or
        // existed before. For example, turning off an existing limit still yields a change. A
        // requirement that never had one and stays disabled yields null.
        var numeric = Measurement.Supported && (Measurement.Enabled || _hadNumeric) ? Measurement.BuildChange() : null;
        // The CAD check is always cleared from the returned change. MappingNotice tells the user
        // how the mapping is handled.
        return new(AcceptanceMethod, numeric is null ? null : numeric with { CadCheck = null });
    }

    /// <summary>
    /// Null becomes an empty field, and 1000.00 becomes "1000" with no grouping separator.
    /// </summary>
    static string Format(decimal? value) => value?.ToString("0.############################", CultureInfo.InvariantCulture) ?? "";

    public Func<SpecificationCriteriaDraftInput, CancellationToken, Task<SpecificationCriteriaDraft>>? TargetDraftOperation { get; private set; }
    public bool HasTargetAssistance => TargetDraftOperation is not null;
    public bool IsDraftingTargets => _targetCancellation is not null;
    /// <summary>
    /// Drafting needs an operation, no draft in progress, a note of at most 2000 characters, a
    /// non-blank statement of at most 4000 characters and an acceptance method of at most 4000
    /// characters. The statement delegate is called for each check.
    /// </summary>
    public bool CanDraftTargets => HasTargetAssistance && !IsDraftingTargets && TargetNote.Length <= 2000 && !string.IsNullOrWhiteSpace(_targetStatement?.Invoke()) && _targetStatement!().Length <= 4000 && AcceptanceMethod.Length <= 4000;
    public string TargetNote { get => _targetNote; set { Set(ref _targetNote, value); NotifyTargets(); } }
    public string TargetActivity { get => _targetActivity; private set => Set(ref _targetActivity, value); }
    public IReadOnlyList<SpecificationCriteriaTargetChoice> TargetChoices => _targetChoices;
    public string TargetQuestions => _pendingTargets is null ? "" : string.Join("\n", _pendingTargets.Read().Questions);
    /// <summary>
    /// Offered targets stay usable only while the current form hash equals the one taken when they
    /// were drafted.
    /// </summary>
    public bool CanUseTarget => !IsDraftingTargets && _pendingTargets is not null && _pendingTargetBasis == TargetBasis();
    public SpecificationCriteriaDraftUse? TargetAssistance => Measurement.Enabled ? _targetUse : null;
    /// <summary>
    /// Each quote of the chosen target is shown on its own line as its source label followed by the
    /// quoted text.
    /// </summary>
    public string UsedTargetSource => TargetAssistance is not { } use ? "" : string.Join("\n", use.Draft.Read().Targets[use.TargetIndex].Quotes.Select(quote => $"{SpecificationCriteriaDraft.SourceLabel(quote.SourceKey)}: “{quote.Quote}”"));

    public void ConfigureTargets(SpecificationIntakeReply reply, int index, Func<string> statement, Func<SpecificationCriteriaDraftInput, CancellationToken, Task<SpecificationCriteriaDraft>> operation)
    {
        _targetReply = reply;
        _targetIndex = index;
        _targetStatement = statement;
        TargetDraftOperation = operation;
        // Edits to the acceptance method change the target basis, so CanUseTarget is refreshed.
        PropertyChanged += (_, change) => { if (change.PropertyName == nameof(AcceptanceMethod)) Changed(nameof(CanUseTarget)); };
        Measurement.PropertyChanged += (_, _) => { Changed(nameof(CanUseTarget)); Changed(nameof(TargetAssistance)); Changed(nameof(UsedTargetSource)); };
        NotifyTargets();
    }

    /// <summary>
    /// The basis is taken before the await. Edits made while the operation runs are caught by the
    /// comparison after it.
    /// </summary>
    public async Task DraftTargetsAsync()
    {
        if (!CanDraftTargets) return;
        var input = SpecificationCriteriaDraft.CreateInput(_targetReply!, _targetIndex, _targetStatement!(), AcceptanceMethod, TargetNote);
        var basis = TargetBasis();
        // The two-minute timeout and CancelTargets share this source, and both end in the
        // OperationCanceledException branch.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        _targetCancellation = cancellation;
        // Earlier choices are cleared first, so a failed run never leaves stale targets on offer.
        _pendingTargets = null;
        _targetChoices = [];
        TargetActivity = "Reading the supplied targets for this requirement…";
        NotifyTargets();
        try
        {
            var draft = await TargetDraftOperation!(input, cancellation.Token);
            // Cancellation is checked again in case the operation returned a result without
            // observing the token.
            cancellation.Token.ThrowIfCancellationRequested();
            draft.Validate(_targetReply!);
            // The draft's echoed input must hash the same as what was sent. Otherwise its targets
            // could belong to another request.
            if (basis != TargetBasis() || CanonicalDesignJson.ComputeHash(input) != CanonicalDesignJson.ComputeHash(draft.Input)) throw new InvalidOperationException("Your requirement review changed. Draft targets again from the current form.");
            _pendingTargets = draft;
            _pendingTargetBasis = basis;
            // Each choice keeps its index and calls UseTarget with it when picked.
            _targetChoices = [.. draft.Read().Targets.Select((target, index) => new SpecificationCriteriaTargetChoice(index, target, UseTarget))];
            TargetActivity = _targetChoices.Length == 0 ? "No supported targets were extracted. Review the open questions or add a source note." : "Compare the values with their quoted input. Choose one target for this requirement's numeric slot; other limits remain written criteria.";
        }
        catch (OperationCanceledException) { TargetActivity = "Target drafting stopped. Your review is unchanged."; }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or ArgumentException or IOException or JsonException or HttpRequestException) { TargetActivity = exception.Message; }
        finally { _targetCancellation = null; NotifyTargets(); }
    }
    public void CancelTargets() => _targetCancellation?.Cancel();
    public void UseTarget(int index)
    {
        // This guard fails after any edit since drafting, because the basis hash no longer
        // matches.
        if (!CanUseTarget) throw new InvalidOperationException("Draft targets again after changing the review.");
        var use = new SpecificationCriteriaDraftUse(_pendingTargets!, index);
        SpecificationCriteriaDraft.ValidateUse(use, _targetReply!, _targetIndex);
        var input = use.Draft.Read().Targets[index].Measurement;
        // Each assignment here can also raise Measurement's change handler, which clears the
        // review as it goes.
        Measurement.Enabled = true;
        Measurement.Quantity = RequirementSchemaCatalog.GetRequired(input.RuleId).AnchorKey;
        Measurement.Unit = input.Unit;
        Measurement.Subject = input.Subject;
        Measurement.Condition = input.Condition;
        // The custom pattern with invariant culture writes decimals without a fixed scale, locale
        // separator or exponent, for example 3.30 as "3.3".
        Measurement.Value = FormatTarget(input.Value);
        Measurement.Minimum = FormatTarget(input.Minimum);
        Measurement.Maximum = FormatTarget(input.Maximum);
        _targetUse = use;
        // The pending draft is dropped, so a second target needs a new drafting run.
        _pendingTargets = null;
        _pendingTargetBasis = null;
        _targetChoices = [];
        InvalidateReview();
        TargetActivity = "The selected target is in your editable review. Check the wording, conditions and numeric intent before accepting.";
        NotifyTargets();
    }
    /// <summary>
    /// Hashes the statement, acceptance method, note and every measurement field. A change to any
    /// of them invalidates the drafted targets.
    /// </summary>
    string TargetBasis() => CanonicalDesignJson.ComputeHash(new
    {
        Statement = _targetStatement!(), AcceptanceMethod, Note = TargetNote,
        Measurement.Enabled, Measurement.Quantity, Measurement.Unit, Measurement.Subject, Measurement.Condition, Measurement.Value, Measurement.Minimum, Measurement.Maximum
    }).ToString();
    static string FormatTarget(decimal? number) => number?.ToString("0.############################", CultureInfo.InvariantCulture) ?? "";
    void NotifyTargets()
    {
        Changed(nameof(HasTargetAssistance)); Changed(nameof(IsDraftingTargets)); Changed(nameof(CanDraftTargets)); Changed(nameof(CanUseTarget));
        Changed(nameof(TargetChoices)); Changed(nameof(TargetQuestions)); Changed(nameof(TargetAssistance)); Changed(nameof(UsedTargetSource));
    }

    /// <summary>
    /// Builds a fresh editor for the new destination and reapplies only the user's edits, so values
    /// from the new proposal stay where the user made no change. Drafting must not be running,
    /// since its result would land on the old instance.
    /// </summary>
    internal SpecificationRequirementCriteriaEditor Rebase(SpecificationSnapshot snapshot, SpecificationIntakeSuggestion destination)
    {
        if (IsDraftingTargets) throw new InvalidOperationException("Finish or cancel target drafting before changing this requirement's destination.");
        var rebased = new SpecificationRequirementCriteriaEditor(snapshot, destination);
        // An acceptance method equal to the original proposal's value is left as the new proposal
        // gives it.
        if (AcceptanceMethod != _initialAcceptance) rebased.AcceptanceMethod = AcceptanceMethod;
        // A chosen target carries its measurement across even if the fields later returned to
        // their initial values.
        if (NumericDraft() != _initialNumeric || _targetUse is not null)
        {
            // An enabled numeric draft cannot move to a requirement whose measurement is
            // unsupported. A disabled draft moves without error.
            if (!rebased.Measurement.Supported && Measurement.Enabled) throw new InvalidOperationException("The selected requirement has another typed payload. Keep your numeric draft here and choose a compatible requirement.");
            rebased.Measurement.Enabled = Measurement.Enabled;
            rebased.Measurement.Quantity = Measurement.Quantity;
            rebased.Measurement.Unit = Measurement.Unit;
            rebased.Measurement.Subject = Measurement.Subject;
            rebased.Measurement.Condition = Measurement.Condition;
            rebased.Measurement.Value = Measurement.Value;
            rebased.Measurement.Minimum = Measurement.Minimum;
            rebased.Measurement.Maximum = Measurement.Maximum;
            rebased._targetUse = _targetUse;
        }
        // Target assistance is configured only if this editor had been configured. The note is
        // copied afterwards so it is set on the new instance.
        if (_targetReply is not null && TargetDraftOperation is not null) rebased.ConfigureTargets(_targetReply, _targetIndex, _targetStatement!, TargetDraftOperation);
        rebased.TargetNote = TargetNote;
        // The new destination is always left unreviewed, even if nothing was carried over.
        rebased.InvalidateReview();
        return rebased;
    }
    /// <summary>
    /// Plain serialized text of the measurement fields, compared as a string with the baseline
    /// taken at construction.
    /// </summary>
    string NumericDraft() => CanonicalDesignJson.Serialize(new
    {
        Measurement.Enabled, Measurement.Quantity, Measurement.Unit, Measurement.Subject, Measurement.Condition, Measurement.Value, Measurement.Minimum, Measurement.Maximum
    });
    string _targetNote = "";
    string _targetActivity = "";
    SpecificationIntakeReply? _targetReply;
    /// <summary>
    /// Index of this requirement within the reply, passed with the reply to drafting and to use
    /// validation.
    /// </summary>
    int _targetIndex;
    Func<string>? _targetStatement;
    CancellationTokenSource? _targetCancellation;
    SpecificationCriteriaTargetChoice[] _targetChoices = [];
    SpecificationCriteriaDraft? _pendingTargets;
    string? _pendingTargetBasis;
    /// <summary>
    /// The applied target, exposed through TargetAssistance only while the measurement stays
    /// enabled.
    /// </summary>
    SpecificationCriteriaDraftUse? _targetUse;
    readonly string _initialAcceptance;
    readonly string _initialNumeric;
}
