/*
 * Edits a behavior scenario as a walkthrough: a list of visits through a flow that grows by
 * following an outgoing transition and shrinks by undo. Energy, timing and mode-conflict summaries
 * are recomputed from a freshly built scenario on every property read. One instance is the owner
 * and holds the track list, whose first entry wraps the owner itself. Each further track is a
 * nested instance that points back through ScenarioOwner, so its path checks see the whole
 * scenario and its signal links. Signal links live on the owner and feed inputs of one track from
 * a followed path of another. Every edit ends in Refresh, which renotifies the derived properties
 * and then RefreshSignals.
 */
using System.Collections.ObjectModel;

namespace TorlaVo.Specification;

public sealed partial class SpecificationBehaviorRehearsal : SpecificationViewForm
{
    /// <summary>
    /// Scenario the editor started from; edits live in the collections and fields below, and Build
    /// merges them back into a copy made with a with-expression.
    /// </summary>
    private readonly SpecificationBehaviorScenario _basis;
    private readonly ObservableCollection<SpecificationScenarioVisitEditor> _visits;
    private readonly ObservableCollection<SpecificationScenarioSignalEditor> _signals = [];
    private SpecificationScenarioVisitEditor _selected;
    private string _title, _outcome, _assumptions;
    private readonly ObservableCollection<SpecificationScenarioTrackEditor> _tracks = [];
    /// <summary>
    /// Null on the owner; set on nested track rehearsals so path evaluation and undo checks go
    /// through the instance that holds the signals.
    /// </summary>
    private SpecificationBehaviorRehearsal? _scenarioOwner;

    /// <summary>
    /// The basis must contain at least one visit, because the last one is selected at once. Tracks
    /// are created before signals because each signal editor looks up its target track in _tracks.
    /// </summary>
    public SpecificationBehaviorRehearsal(SpecificationBehaviorScenario basis)
    {
        _basis = basis;
        _title = basis.Title;
        _outcome = basis.ExpectedOutcome;
        _assumptions = basis.Assumptions;
        _visits = new(basis.Visits.Select(Visit));
        Visits = new(_visits);
        _selected = Visits[^1];
        _selected.IsSelected = true;
        InitializeTracks();
        InitializeSignals();
    }

    public ReadOnlyObservableCollection<SpecificationScenarioVisitEditor> Visits { get; }
    public SpecificationFlow Flow => _basis.Flow;

    /// <summary>
    /// Skips the first track, which is this rehearsal itself, so only added tracks become
    /// ParallelTracks. Unlike Build, it leaves out the edited text and visits.
    /// </summary>
    internal SpecificationBehaviorScenario Basis => _basis with {
        ParallelTracks = [.. _tracks.Skip(1).Select(track => track.Basis)]
    };
    public string SourceAssumptions => _basis.Energy.SourceAssumptions;

    public string Title { get => _title; set => Set(ref _title, value); }
    public string ExpectedOutcome { get => _outcome; set => Set(ref _outcome, value); }
    public string Assumptions { get => _assumptions; set => Set(ref _assumptions, value); }

    /// <summary>
    /// Null values and visits not in Visits are ignored without error. The old visit is cleared
    /// before the swap so only the chosen visit stays marked. Refresh runs here because the visit
    /// handlers filter out IsSelected changes.
    /// </summary>
    public SpecificationScenarioVisitEditor Selected
    {
        get => _selected;
        set
        {
            if (value is null || !Visits.Contains(value)) {
                return;
            }
            _selected.IsSelected = false;
            Set(ref _selected, value);
            _selected.IsSelected = true;
            Refresh();
        }
    }

    public bool CanUndo => Visits.Count > 1;
    /// <summary>
    /// Following is allowed only from the last visit, below the 128-visit cap, and while the
    /// owner's scenario reports no traversal issue for this track.
    /// </summary>
    public bool CanFollow => Selected == Visits[^1] && Visits.Count < 128 && CurrentPathIssue is null;

    /// <summary>
    /// Evaluates the owner's whole scenario rather than this track alone, so links from other
    /// tracks are checked. Build and parse errors are returned as the message instead of escaping
    /// to the view.
    /// </summary>
    private string? CurrentPathIssue
    {
        get
        {
            try
            {
                return new SpecificationScenarioSignals(ScenarioOwner.Build()).TraversalIssue(_trackId);
            }
            catch (Exception exception) when (exception is ArgumentException or FormatException)
            {
                return exception.Message;
            }
        }
    }

    /// <summary>
    /// Unlike CurrentPathIssue, this checks the scenario built from this rehearsal and passes no
    /// track id.
    /// </summary>
    public string? TraversalIssue
    {
        get
        {
            try
            {
                return Build().TraversalIssue();
            }
            catch (Exception exception) when (exception is ArgumentException or FormatException)
            {
                return exception.Message;
            }
        }
    }

    public IEnumerable<SpecificationFlowPath> Paths => ReadPaths();

    /// <summary>
    /// Rebuilt on every read, so Follow, PathStatus and the view each trigger a fresh evaluation of
    /// the owner's scenario.
    /// </summary>
    private SpecificationFlowPath[] ReadPaths()
    {
        if (Selected != Visits[^1] || Visits.Count >= 128)
        {
            return [];
        }
        // evaluation stays null only when the try fails, and in that case issue is set, so the
        // null-forgiving use below runs only with a built evaluation.
        string? issue;
        SpecificationScenarioSignals? evaluation = null;
        try
        {
            evaluation = new(ScenarioOwner.Build());
            issue = evaluation.TraversalIssue(_trackId);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            issue = exception.Message;
        }
        // Each transition leaving the selected step becomes a choice labelled with its target
        // step's title. When an issue exists, every choice gets an Unknown state carrying that
        // message instead of being evaluated. The visit index passed is the zero-based last index,
        // e.g. 2 with three visits. Single throws here if the target step id is missing or
        // repeated.
        return Flow.Transitions.Where(path => path.From == Selected.Step.Id).Select(path => new SpecificationFlowPath(path, Flow.Steps.Single(step => step.Id == path.To).Title, issue is null
            ? evaluation!.Evaluate(_trackId, Visits.Count - 1, path)
            : new(SpecificationConditionState.Unknown, [new(SpecificationConditionState.Unknown, issue)]))).ToArray();
    }

    /// <summary>
    /// The checks run in the same order as in ReadPaths, so the message explains why Paths is
    /// empty: an earlier visit selected, then the cap, then an issue, then no outgoing transition.
    /// </summary>
    public string PathStatus
    {
        get
        {
            if (Selected != Visits[^1]) {
                return "Inspecting an earlier visit. Select the last visit to continue, or undo the last path.";
            }
            if (Visits.Count >= 128) {
                return "This example reached 128 visits. Undo a path or start a new rehearsal.";
            }
            string? issue = CurrentPathIssue;
            return issue ?? (Paths.Any() ? "Choose an event to explore. All added conditions must be met; paths without conditions remain manual choices."
                : "No outgoing path is defined here. Describe the expected outcome or add a path to the walkthrough.");
        }
    }

    public string Result
    {
        get
        {
            try
            {
                var scenario = Build();
                // A mode conflict replaces the totals, since energy, peak and margin figures are
                // withheld while exclusive modes overlap.
                if (HasModeGroups && scenario.Timeline().ModeConflicts.Count > 0) {
                    return "Mutually exclusive modes overlap. Resolve the highlighted activity before using an energy total, peak demand or source margin.";
                }
                var estimate = scenario.Estimate();
                // Each part switches wording on whether inputs are unknown. The parts are joined
                // as elapsed time · energy · source margin, then the optional peak and traversal
                // issue.
                string energy = estimate.UnknownDurations == 0 ? $"{Format(estimate.KnownSeconds)} s elapsed" : $"{Format(estimate.KnownSeconds)} s known; {estimate.UnknownDurations} unknown timing inputs";
                string total = estimate.TotalEnergyMwh is { } known ? $"{Format(known)} mWh estimated" : $"{Format(estimate.KnownEnergyMwh)} mWh from known inputs; {estimate.UnknownEnergyVisits} visits have unknown energy";
                string margin = estimate.SourceMarginMwh is { } value ? $"Source margin {Format(value)} mWh" : "Source margin unknown";
                string peak = "";
                // Peak source demand is reported only when more than one track exists.
                if (HasParallelTracks) {
                    peak = scenario.Timeline().PeakSourcePowerMw is { } power ? $" Peak source demand {Format(power)} mW." : " Peak source demand unknown.";
                }
                // TraversalIssue builds the scenario again; it is appended only when present.
                return $"{energy} · {total} · {margin}.{peak}{(TraversalIssue is null ? "" : " " + TraversalIssue)}";
            }
            catch (Exception exception) when (exception is ArgumentException or FormatException)
            {
                return exception.Message;
            }
        }
    }

    /// <summary>
    /// Rechecks CanFollow and that the transition is among the currently followable choices, so a
    /// stale command from the view is rejected with no change.
    /// </summary>
    public void Follow(SpecificationFlowTransition path)
    {
        if (!CanFollow || !Paths.Any(choice => choice.Transition == path && choice.CanFollow)) {
            throw new ArgumentException("Choose an available outgoing path from the last visit. Resolve unknown or false conditions first.");
        }
        // Estimating the current track before adding the visit lets an estimate exception abort
        // Follow while the visits are still unchanged.
        _ = BuildTrack().Estimate();
        // The new visit enters the transition's target step and records the transition id as the
        // path it was reached by. Its other three fields are null, and its index equals the old
        // count, e.g. 3 when three visits exist.
        var next = Visit(new(path.To, path.Id, null, null, null), Visits.Count);
        _visits.Add(next);
        // Going through the setter clears the previous last visit's mark and runs Refresh.
        Selected = next;
    }

    /// <summary>
    /// Does nothing when only one visit remains. Otherwise the owner refuses, before anything
    /// changes, if a signal depends on the visit being removed.
    /// </summary>
    public void Undo()
    {
        if (!CanUndo) {
            return;
        }
        ScenarioOwner.RequireUnlinkedVisit(_trackId, Visits.Count - 1);
        _visits.RemoveAt(_visits.Count - 1);
        Selected = Visits[^1];
    }

    /// <summary>
    /// This track alone, with the edited text and current visits and with tracks and signals
    /// cleared. Follow estimates it, and Build extends it.
    /// </summary>
    private SpecificationBehaviorScenario BuildTrack() => _basis with
    {
        Title = Title,
        ExpectedOutcome = ExpectedOutcome,
        Assumptions = Assumptions,
        Visits = [.. Visits.Select(visit => visit.Build())],
        ParallelTracks = null,
        Signals = null
    };

    /// <summary>
    /// Keeps ParallelTracks and Signals null when the basis had none and none were added, so an
    /// untouched scenario keeps null. Once either existed, an array is produced, which may be
    /// empty. Skip(1) drops the first track, which is this rehearsal.
    /// </summary>
    public SpecificationBehaviorScenario Build() => BuildTrack() with
    {
        ParallelTracks = _basis.ParallelTracks is null && _tracks.Count == 1 ? null : [.. _tracks.Skip(1).Select(track => track.Build())],
        Signals = _basis.Signals is null && _signals.Count == 0 ? null : [.. _signals.Select(signal => signal.Build())]
    };

    /// <summary>
    /// IsSelected changes are ignored because the Selected setters flip IsSelected around their own
    /// Refresh call. Every other visit edit refreshes the derived state.
    /// </summary>
    private SpecificationScenarioVisitEditor Visit(SpecificationScenarioVisit visit, int index)
    {
        var editor = new SpecificationScenarioVisitEditor(visit, Flow, _basis.Energy, index);
        editor.PropertyChanged += (_, args) => {
            if (args.PropertyName != nameof(SpecificationScenarioVisitEditor.IsSelected)) {
                Refresh();
            }
        };
        return editor;
    }

    /// <summary>
    /// Every derived property is recomputed from Build on read and none is cached, so each one is
    /// renotified; signal state is refreshed last.
    /// </summary>
    private void Refresh()
    {
        Changed(nameof(Paths));
        Changed(nameof(PathStatus));
        Changed(nameof(CanUndo));
        Changed(nameof(CanFollow));
        Changed(nameof(Result));
        Changed(nameof(TraversalIssue));
        Changed(nameof(TimelineRows));
        Changed(nameof(TimelineStatus));
        Changed(nameof(ModeConflicts));
        Changed(nameof(ModeStatus));
        RefreshSignals();
    }
    private static string Format(decimal value) => SpecificationDesignViewEditor.Format(value);

    public bool HasModeGroups => _basis.Energy.Loads.Any(load => load.ExclusiveModeGroup is not null);
    /// <summary>
    /// Build failures yield no conflicts here; ModeStatus carries the error message instead.
    /// </summary>
    public IReadOnlyList<SpecificationModeConflict> ModeConflicts
    {
        get
        {
            try {
                return Build().Timeline().ModeConflicts;
            } catch (Exception exception) when (exception is ArgumentException or FormatException) {
                return [];
            }
        }
    }
    public string ModeStatus
    {
        get
        {
            try
            {
                var timeline = Build().Timeline();
                if (timeline.ModeConflicts.Count > 0) {
                    return $"{(timeline.ModeConflicts.Count == 1 ? "One mode group conflicts." : $"{timeline.ModeConflicts.Count} mode groups conflict.")} Open a visit below to adjust its activity or timing. One conflicting interval is shown per group; resolving it may reveal another.";
                }
                // The all-clear needs known timing and declared loads on every visit, since a null
                // LoadIds means unknown activity.
                return timeline.TimingKnown && !timeline.Visits.Any(visit => visit.LoadIds is null)
                    ? "The entered timeline has no overlapping modes in the groups you defined."
                    : "No conflict is established from the entered activity. Unknown timing or activity leaves mode overlap unresolved.";
            }
            catch (Exception exception) when (exception is ArgumentException or FormatException)
            {
                return exception.Message;
            }
        }
    }

    /// <summary>
    /// Both the track id and the index are checked against the live collections because the review
    /// item may be stale. The track is selected before the visit so ActiveTrack names the right
    /// rehearsal.
    /// </summary>
    public void SelectModeVisit(SpecificationModeVisit visit)
    {
        var track = _tracks.SingleOrDefault(track => track.Id == visit.TrackId) ?? throw new ArgumentException("Choose a visit from the current mode review.");
        if (visit.VisitIndex < 0 || visit.VisitIndex >= track.Rehearsal.Visits.Count) {
            throw new ArgumentException("Choose a visit from the current mode review.");
        }
        SelectedTrack = track;
        track.Rehearsal.Selected = track.Rehearsal.Visits[visit.VisitIndex];
        Refresh();
    }

    /// <summary>
    /// Resolves to this instance on the owner and to the owning rehearsal on nested tracks.
    /// </summary>
    private SpecificationBehaviorRehearsal ScenarioOwner => _scenarioOwner ?? this;
    public ReadOnlyObservableCollection<SpecificationScenarioSignalEditor> Signals { get; private set; } = null!;
    public SpecificationSignalSourceChoice? SignalSource { get => _signalSource; set => Set(ref _signalSource, value); }
    public SpecificationScenarioInputEditor? SignalInput { get => _signalInput; set => Set(ref _signalInput, value); }
    /// <summary>
    /// Inputs of the selected visit in the active track; ConnectSignal requires the chosen input to
    /// be one of them.
    /// </summary>
    public IEnumerable<SpecificationScenarioInputEditor> SignalInputs => ActiveTrack.Selected.Inputs;
    /// <summary>
    /// Offers every visit except each track's last, from tracks other than the selected one,
    /// because a visit can send only after a path has left it. That path's id is the next visit's
    /// ViaPathId. With visits 0, 1 and 2, the choices are 0 and 1, using the paths stored on visits
    /// 1 and 2. Labels number visits from one.
    /// </summary>
    public IEnumerable<SpecificationSignalSourceChoice> SignalSources => _tracks.Where(track => track != SelectedTrack)
        .SelectMany(track => track.Rehearsal.Visits.Take(track.Rehearsal.Visits.Count - 1)
            .Select((visit, index) => new SpecificationSignalSourceChoice(track.Id, index, track.Rehearsal.BuildTrackVisits()[index + 1].ViaPathId, $"{track.Title} · visit {index + 1} · {track.Rehearsal.Visits[index + 1].Trigger}")));
    public static string SignalStatus => "A signal is emitted by a followed path, after the sender's visit duration. Its assumed value is retained until the selected receiving visit samples it at departure. Delivery at that same time is available; later or unknown delivery cannot satisfy a condition. This models an explicit retained event, not physical feedback or firmware execution.";
    private SpecificationSignalSourceChoice? _signalSource;
    private SpecificationScenarioInputEditor? _signalInput;
    /// <summary>
    /// Guards RefreshSignals against reentry while it notifies signal editors and tracks that may
    /// call back into Refresh.
    /// </summary>
    private bool _refreshingSignals;
    private SpecificationScenarioTrackEditor _selectedTrack = null!;
    /// <summary>
    /// True on rehearsals created by AddEditor; these cannot add tracks.
    /// </summary>
    private bool _nestedTrack;
    /// <summary>
    /// Zoom window in seconds; null on both ends shows the whole timeline.
    /// </summary>
    private decimal? _timelineStart;
    private decimal? _timelineEnd;
    /// <summary>
    /// The owner's first track is "main"; nested rehearsals receive their track's id after
    /// construction.
    /// </summary>
    private string _trackId = "main";

    private void InitializeSignals()
    {
        foreach (var signal in _basis.Signals ?? [])
        {
            _signals.Add(CreateSignalEditor(signal));
        }
        Signals = new(_signals);
        RefreshSignals();
    }

    private SpecificationScenarioSignalEditor CreateSignalEditor(SpecificationScenarioSignal signal)
    {
        // Single throws unless the target track and the input each exist exactly once.
        var target = _tracks.Single(track => track.Id == signal.TargetTrackId).Rehearsal.Flow.Inputs.Single(input => input.Id == signal.InputId);
        // The inspection delegate builds the scenario again on each call, so it reflects the
        // current edits.
        return new(signal, target, Refresh, () => new SpecificationScenarioSignals(Build()).Inspect().Single(result => result.Signal.Id == signal.Id));
    }

    /// <summary>
    /// The source and input must still be among the current choices. The input must be unknown, so
    /// a manual value and a link never both feed it.
    /// </summary>
    public void ConnectSignal()
    {
        if (SignalSource is null || !SignalSources.Contains(SignalSource) || SignalInput is null || !SignalInputs.Contains(SignalInput)) {
            throw new InvalidOperationException("Select a followed sending path and an input in the currently selected receiving visit.");
        }
        if (!SignalInput.IsUnknown) {
            throw new InvalidOperationException("Clear the receiving input's manual value before linking it.");
        }
        // The id is "signal-" plus a 32-digit hex GUID. The receiving visit is the active track's
        // selected one, with a zero-based index.
        var signal = new SpecificationScenarioSignal(
            "signal-" + Guid.NewGuid().ToString("N"), SignalInput.Input.Title,
            SignalSource.TrackId, SignalSource.VisitIndex, SignalSource.PathId, SelectedTrack.Id, ActiveTrack.Visits.IndexOf(ActiveTrack.Selected),
            ActiveTrack.Selected.Step.Id, SignalInput.Input.Id, null, null);
        // Constructing the evaluation on a copy that includes the new link validates it. If that
        // throws, no editor is added and the links are unchanged.
        var candidate = Build() with { Signals = [.. _signals.Select(value => value.Build()), signal] };
        _ = new SpecificationScenarioSignals(candidate);
        _signals.Add(CreateSignalEditor(signal));
        Refresh();
    }

    public void RemoveSignal(SpecificationScenarioSignalEditor signal)
    {
        if (!_signals.Remove(signal)) {
            throw new ArgumentException("Choose a current signal link.");
        }
        Refresh();
    }

    public void SelectSignalVisit(SpecificationScenarioSignalEditor signal, bool sender)
    {
        if (!_signals.Contains(signal)) {
            throw new ArgumentException("Choose a current signal link.");
        }
        SelectedTrack = _tracks.Single(track => track.Id == (sender ? signal.Signal.SourceTrackId : signal.Signal.TargetTrackId));
        ActiveTrack.Selected = ActiveTrack.Visits[sender ? signal.Signal.SourceVisitIndex : signal.Signal.TargetVisitIndex];
        Refresh();
    }

    /// <summary>
    /// Blocks removing a visit when a signal targets that visit or a later one, or is sent from the
    /// visit just before it or later, because the sending path is the one leading into the next
    /// visit. With index 3, a source at visit 2 or a target at visit 3 blocks.
    /// </summary>
    private void RequireUnlinkedVisit(string trackId, int index)
    {
        if (_signals.Any(signal => (signal.Signal.SourceTrackId == trackId && signal.Signal.SourceVisitIndex + 1 >= index) ||
            (signal.Signal.TargetTrackId == trackId && signal.Signal.TargetVisitIndex >= index))) {
            throw new InvalidOperationException("Remove the affected signal links before undoing this path.");
        }
    }

    private void RefreshSignals()
    {
        if (_refreshingSignals) {
            return;
        }
        _refreshingSignals = true;
        try
        {
            Changed(nameof(SignalSources));
            Changed(nameof(SignalInputs));
            foreach (var signal in _signals) {
                signal.Refresh();
            }
            // Nested rehearsals stop here because the owner, which holds the signals, maintains
            // input links and the other tracks' paths. The finally block still clears the guard.
            if (_scenarioOwner is not null) {
                return;
            }
            foreach (var rehearsal in _tracks.Select(track => track.Rehearsal)) {
                foreach (var visit in rehearsal.Visits) {
                    foreach (var input in visit.Inputs) {
                        // Number minus one is compared with the zero-based TargetVisitIndex.
                        input.IsLinked = _signals.Any(signal => signal.Signal.TargetTrackId == rehearsal._trackId && signal.Signal.TargetVisitIndex == visit.Number - 1 && signal.Signal.InputId == input.Input.Id);
                    }
                }
                // The owner's own path properties were already renotified by Refresh. Other tracks
                // are told here because their paths are evaluated against the owner's scenario and
                // signals.
                if (rehearsal != this) {
                    rehearsal.Changed(nameof(Paths));
                    rehearsal.Changed(nameof(PathStatus));
                    rehearsal.Changed(nameof(CanFollow));
                }
            }
        }
        finally
        {
            _refreshingSignals = false;
        }
    }

    public ReadOnlyObservableCollection<SpecificationScenarioTrackEditor> Tracks { get; private set; } = null!;
    public bool HasParallelTracks => _tracks.Count > 1;
    /// <summary>
    /// The count includes the first track, so at most eight tracks exist in all.
    /// </summary>
    public bool CanAddTrack => !_nestedTrack && _tracks.Count < 8;
    public SpecificationBehaviorRehearsal ActiveTrack => SelectedTrack.Rehearsal;
    /// <summary>
    /// Pads the selected visit by half its length on each side, at least one second, with the start
    /// clamped at zero. A visit from 10 to 14 s gives 8–16 s; one from 0.5 to 1 s gives 0–2 s. Both
    /// ends of the visit must be placed.
    /// </summary>
    public void ZoomToSelectedVisit()
    {
        var visit = Build().Timeline().Visits.Single(value => value.TrackId == SelectedTrack.Id && value.VisitIndex == ActiveTrack.Visits.IndexOf(ActiveTrack.Selected));
        if (visit.StartSeconds is not { } start || visit.EndSeconds is not { } end) {
            throw new InvalidOperationException("Enter this track's start offset and the durations through the selected visit before zooming.");
        }
        decimal window = Math.Max(1, (end - start) / 2);
        _timelineStart = Math.Max(0, start - window);
        _timelineEnd = end + window;
        Changed(nameof(HasTimelineFocus));
        Refresh();
    }

    public void ShowWholeTimeline()
    {
        _timelineStart = null;
        _timelineEnd = null;
        Changed(nameof(HasTimelineFocus));
        Refresh();
    }

    /// <summary>
    /// Same rules as Selected. It also renotifies ActiveTrack, since that follows the selected
    /// track's rehearsal.
    /// </summary>
    public SpecificationScenarioTrackEditor SelectedTrack
    {
        get => _selectedTrack;
        set
        {
            if (value is null || !_tracks.Contains(value)) {
                return;
            }
            _selectedTrack.IsSelected = false;
            Set(ref _selectedTrack, value);
            value.IsSelected = true;
            Changed(nameof(ActiveTrack));
            Refresh();
        }
    }

    /// <summary>
    /// The first entry wraps this rehearsal at offset 0. _selectedTrack is assigned directly
    /// because the SelectedTrack setter would dereference the field before it has a value.
    /// </summary>
    private void InitializeTracks()
    {
        _tracks.Add(new("main", Flow.Title, 0, this, Refresh));
        foreach (var track in _basis.ParallelTracks ?? []) {
            AddEditor(track);
        }
        Tracks = new(_tracks);
        _selectedTrack = _tracks[0];
        _selectedTrack.IsSelected = true;
    }

    private SpecificationScenarioTrackEditor AddEditor(SpecificationScenarioTrack track)
    {
        // Object initializers run after the constructor, so during its own construction the nested
        // rehearsal acts as its own owner with track id "main".
        var rehearsal = new SpecificationBehaviorRehearsal(track.AsScenario(_basis.Energy))
        {
            _nestedTrack = true,
            _scenarioOwner = this,
            _trackId = track.Id
        };
        // Every nested Refresh raises a Result notice, so forwarding it keeps the owner's combined
        // figures current.
        rehearsal.PropertyChanged += (_, args) => {
            if (args.PropertyName == nameof(Result)) {
                Refresh();
            }
        };
        var editor = new SpecificationScenarioTrackEditor(track.Id, track.Title, track.StartSeconds, rehearsal, Refresh);
        _tracks.Add(editor);
        return editor;
    }

    /// <summary>
    /// Only behavior flows that contain the given step are accepted. The new track starts at that
    /// step with one visit, offset 0 and a GUID-based id, and becomes selected.
    /// </summary>
    public void AddTrack(SpecificationFlow flow, string stepId)
    {
        if (!CanAddTrack || flow.Kind != "behavior" || !flow.Steps.Any(step => step.Id == stepId)) {
            throw new ArgumentException("Choose a behavior step; a scenario supports up to eight parallel tracks.");
        }
        var track = new SpecificationScenarioTrack("track-" + Guid.NewGuid().ToString("N"), flow.Title, 0, flow,
            [new(stepId, null, null, null, null)]);
        SelectedTrack = AddEditor(track);
        Changed(nameof(HasParallelTracks));
        Changed(nameof(CanAddTrack));
        Refresh();
    }

    /// <summary>
    /// A track whose offset cannot be edited is refused, and so is any track still named by a
    /// signal, so no link is left pointing at a missing track. Selection then returns to the first
    /// track.
    /// </summary>
    public void RemoveSelectedTrack()
    {
        if (!SelectedTrack.CanEditOffset) {
            throw new InvalidOperationException("The first track anchors this scenario. Start a new rehearsal to replace it.");
        }
        if (_signals.Any(signal => signal.Signal.SourceTrackId == SelectedTrack.Id || signal.Signal.TargetTrackId == SelectedTrack.Id)) {
            throw new InvalidOperationException("Remove this track's signal links before removing the track.");
        }
        _tracks.Remove(SelectedTrack);
        SelectedTrack = _tracks[0];
        Changed(nameof(HasParallelTracks));
        Changed(nameof(CanAddTrack));
        Refresh();
    }

    /// <summary>
    /// The card may come from an older timeline, so its track and index are checked before
    /// selecting the track and then the visit.
    /// </summary>
    public void SelectTimelineVisit(SpecificationScenarioTimelineCard card)
    {
        var track = _tracks.SingleOrDefault(value => value.Id == card.TrackId) ?? throw new ArgumentException("Choose a visit from the current timeline.");
        if (card.VisitIndex < 0 || card.VisitIndex >= track.Rehearsal.Visits.Count) {
            throw new ArgumentException("Choose a visit from the current timeline.");
        }
        SelectedTrack = track;
        track.Rehearsal.Selected = track.Rehearsal.Visits[card.VisitIndex];
        Refresh();
    }
    public IReadOnlyList<SpecificationScenarioTimelineRow> TimelineRows => ReadTimelineRows();

    /// <summary>
    /// Without a zoom, the window runs from 0 to the known total, but at least 1 s, so cards get a
    /// nonzero span even when no time is known. A card is marked selected only in the selected
    /// track, and conflicted when any mode conflict names it. Build failures yield no rows.
    /// </summary>
    private SpecificationScenarioTimelineRow[] ReadTimelineRows()
    {
        SpecificationScenarioTimeline timeline;
        decimal start;
        decimal end;
        try
        {
            timeline = Build().Timeline();
            start = _timelineStart ?? 0;
            end = _timelineEnd ?? Math.Max(1, timeline.Estimate.KnownSeconds);
            return [.. _tracks.Select(track => new SpecificationScenarioTimelineRow(track.Id, track.Title, [.. timeline.Visits
                .Where(visit => visit.TrackId == track.Id)
                .Select(visit => new SpecificationScenarioTimelineCard(visit, start, end, track == SelectedTrack && track.Rehearsal.Visits[visit.VisitIndex].IsSelected,
                    timeline.ModeConflicts.Any(conflict => conflict.Visits.Any(witness => witness.TrackId == track.Id && witness.VisitIndex == visit.VisitIndex))))]))];
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            return [];
        }
    }

    public string TimelineStatus
    {
        get
        {
            try
            {
                var timeline = Build().Timeline();
                // The focus prefix appears only while zoomed. Without known timing, the
                // whole-scenario span is replaced by a lower-bound note.
                return (HasTimelineFocus ? $"Viewing {SpecificationDesignViewEditor.Format(_timelineStart)}–{SpecificationDesignViewEditor.Format(_timelineEnd)} s. " : "") +
                    (timeline.TimingKnown ? "Whole scenario: 0–" + Format(timeline.Estimate.KnownSeconds) + " s."
                    : "Unknown offsets or durations leave visits unplaced; known contributions are a lower bound.") +
                    " A source load counts once during overlap; use different load rows for independent hardware. Declare idle behavior as visits: tracks contribute only during their entered visits. Explicit signal links can supply another track's inputs; unlinked inputs remain local assumptions.";
            }
            catch (Exception exception) when (exception is ArgumentException or FormatException)
            {
                return exception.Message;
            }
        }
    }

    /// <summary>
    /// Used by SignalSources to read the path id each visit was reached by.
    /// </summary>
    internal IReadOnlyList<SpecificationScenarioVisit> BuildTrackVisits() => [.. Visits.Select(visit => visit.Build())];
    /// <summary>
    /// Visits of the starting scenario; Follow and Undo do not change them.
    /// </summary>
    internal IReadOnlyList<SpecificationScenarioVisit> OriginalVisits => _basis.Visits;
}
