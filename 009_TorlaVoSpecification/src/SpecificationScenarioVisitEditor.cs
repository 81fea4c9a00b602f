using System.Globalization;

namespace TorlaVo.Specification;

/// <summary>Edits a key step's time and active loads.</summary>
public sealed class SpecificationScenarioVisitEditor : SpecificationViewForm
{
    private readonly SpecificationScenarioVisit _original;
    private string _duration;
    private bool _activityKnown;
    private bool _isSelected;

    /// <summary>Copies the visit's timing, loads and inputs into editable values.</summary>
    public SpecificationScenarioVisitEditor(SpecificationScenarioVisit visit, SpecificationFlow flow, SpecificationEnergyBudget energy, int index)
    {
        _original = visit;
        Number = index + 1;
        // Single throws unless exactly one step matches. Likewise the transition lookup below
        // throws unless exactly one path matches, so a visit must point at ids that exist.
        Step = flow.Steps.Single(step => step.Id == visit.StepId);
        Trigger = visit.ViaPathId is null ? "Starting condition" : flow.Transitions.Single(path => path.Id == visit.ViaPathId).Trigger;
        _duration = SpecificationDesignViewEditor.Format(visit.DwellSeconds);
        // A null LoadIds means activity was never recorded. That keeps it apart from a recorded
        // empty set.
        _activityKnown = visit.LoadIds is not null;
        Loads = energy.Loads.Select(load => new SpecificationScenarioLoadChoice(load, visit.LoadIds?.Contains(load.Id, StringComparer.Ordinal) == true)).ToArray();
        foreach (SpecificationScenarioLoadChoice load in Loads)
            load.PropertyChanged += (_, _) => { if (load.Include) ActivityKnown = true; Changed(nameof(Summary)); };
        // Inputs of the "elapsed" kind are left out of the editors. Stored values are matched by
        // input id, and SingleOrDefault throws if the visit holds two values for the same input.
        Inputs = (flow.Inputs ?? []).Where(input => input.Kind != "elapsed").Select(input => new SpecificationScenarioInputEditor(input, visit.Inputs?.SingleOrDefault(value => value.InputId == input.Id)?.Value)).ToArray();
        foreach (SpecificationScenarioInputEditor input in Inputs)
            input.PropertyChanged += (_, _) => Changed(nameof(Inputs));
    }

    /// <summary>The visit number that matches its timeline card.</summary>
    public int Number { get; }
    /// <summary>The diagram step.</summary>
    public SpecificationFlowStep Step { get; }
    /// <summary>The diagram input that starts the step.</summary>
    public string Trigger { get; }
    /// <summary>Number and title.</summary>
    public string Label => $"{Number:00} · {Step.Title}";
    /// <summary>A concise card row.</summary>
    public string Summary => (string.IsNullOrWhiteSpace(DurationSeconds) ? "Time unknown" : DurationSeconds + " s") + " · " + (ActivityKnown ? Loads.Count(load => load.Include) + " active loads" : "Activity unknown");
    /// <summary>The seconds in the present rehearsal.</summary>
    public string DurationSeconds { get => _duration; set { Set(ref _duration, value); Changed(nameof(Summary)); } }
    /// <summary>Whether the load checkboxes describe the step's activity.</summary>
    public bool ActivityKnown { get => _activityKnown; set { Set(ref _activityKnown, value); Changed(nameof(Summary)); } }
    /// <summary>Whether the “Key step” panel belongs to this timeline card.</summary>
    public bool IsSelected { get => _isSelected; internal set => Set(ref _isSelected, value); }
    /// <summary>All measured loads; include only active ones.</summary>
    public IReadOnlyList<SpecificationScenarioLoadChoice> Loads { get; }
    /// <summary>User-declared diagram inputs for this key step.</summary>
    public IReadOnlyList<SpecificationScenarioInputEditor> Inputs { get; }
    /// <summary>Distinguishes a normal step without a declared input from future work.</summary>
    public bool HasInputs => Inputs.Count > 0;

    /// <summary>Builds the visit from the edited values.</summary>
    public SpecificationScenarioVisit Build()
    {
        // The with-expression copies the original visit, so fields this editor does not show are
        // kept. Parsing the duration can throw on bad text, before any loads or inputs are read.
        SpecificationScenarioVisit visit = _original with { DwellSeconds = SpecificationDesignViewEditor.Parse(DurationSeconds) };
        // When activity is unknown, LoadIds is null, which is different from an empty list meaning
        // "known, no active loads". Unchecked boxes are dropped either way.
        visit.LoadIds = ActivityKnown ? [.. Loads.Where(load => load.Include).Select(load => load.Load.Id)] : null;
        // Inputs stay null only when they were null originally and every editor is still unknown.
        // Once inputs were stored, a fully unknown set is written out as explicit null values, so
        // the stored shape does not change.
        visit.Inputs = _original.Inputs is null && Inputs.All(input => input.IsUnknown) ? null : Inputs.Select(input => input.Build()).ToArray();
        return visit;
    }
}

/// <summary>Mutates the user-declared branch input and activation timings.</summary>
public sealed class SpecificationScenarioInputEditor : SpecificationViewForm
{
    private string _number;
    private string _answer;
    private bool _isLinked;

    /// <summary>The choices offered for a switch input.</summary>
    public IReadOnlyList<string> Answers { get; } = ["Unknown", "Yes", "No"];

    /// <summary>Displays the stored value in the allowed editor.</summary>
    public SpecificationScenarioInputEditor(SpecificationFlowInput input, decimal? value)
    {
        Input = input;
        _number = SpecificationDesignViewEditor.Format(value);
        // Only exactly 1 shows as "Yes". Every other number, including 2 or 0.5, shows as "No",
        // and Build then saves it as 0.
        _answer = value is null ? "Unknown" : value == 1 ? "Yes" : "No";
    }

    /// <summary>The source diagram input.</summary>
    public SpecificationFlowInput Input { get; }
    /// <summary>Whether the editor is a binary branch choice.</summary>
    public bool IsSwitch => Input.Kind == "switch";
    /// <summary>Whether the editor accepts a number.</summary>
    public bool IsNumber => !IsSwitch;
    /// <summary>Whether no value has been given.</summary>
    public bool IsUnknown => IsSwitch ? Answer == "Unknown" : string.IsNullOrWhiteSpace(Number);
    /// <summary>Whether a scenario signal owns the value.</summary>
    public bool IsLinked
    {
        get => _isLinked;
        // The value is set only when it actually changes, so assigning the same linked state again
        // raises no notification.
        internal set { if (_isLinked != value) Set(ref _isLinked, value); }
    }
    /// <summary>Names the diagram input and unit.</summary>
    public string Label => Input.Title + (Input.Unit.Length > 0 ? " (" + Input.Unit + ")" : "");
    /// <summary>A switch's displayed answer.</summary>
    public string Answer { get => _answer; set => Set(ref _answer, value); }
    /// <summary>A numeric value.</summary>
    public string Number { get => _number; set => Set(ref _number, value); }

    /// <summary>Builds the immutable input value.</summary>
    public SpecificationScenarioInputValue Build()
    {
        // Any Answer other than the three listed choices is rejected. A number input that is blank
        // is parsed through Parse, so an empty Number is handled however Parse treats it.
        decimal? value = IsSwitch ? Answer switch { "Yes" => (decimal?)1, "No" => 0, "Unknown" => null, _ => throw new ArgumentException("Choose yes, no or unknown.") } : SpecificationDesignViewEditor.Parse(Number);
        return new(Input.Id, value);
    }
}

/// <summary>One load that can power the selected key step.</summary>
public sealed class SpecificationScenarioLoadChoice : SpecificationViewForm
{
    private bool _include;

    /// <summary>Copies the load identity; the checkbox alone mutates the draft.</summary>
    public SpecificationScenarioLoadChoice(SpecificationEnergyLoad load, bool include)
    {
        _include = include;
        Load = load;
    }

    /// <summary>The detached energy-load record.</summary>
    public SpecificationEnergyLoad Load { get; }
    /// <summary>Whether the key step has this load switched on.</summary>
    public bool Include { get => _include; set => Set(ref _include, value); }
    /// <summary>The name and a conservative display value.</summary>
    public string Label => Load.Title + " · " + (Load.SourcePowerMw is not { } mw ? "power unknown" : SpecificationDesignViewEditor.Format(mw) + " mW") + (Load.ExclusiveModeGroup is { } group ? " · one mode at a time: " + group : "");
}

/// <summary>Mutates one authored signal without replacing the collection
/// the clock and checker use.</summary>
public sealed class SpecificationScenarioSignalEditor : SpecificationViewForm
{
    private string _title;
    private string _delay;
    private readonly Action _changed;
    private readonly Func<SpecificationScenarioSignalResult> _result;

    /// <summary>Links a signal to the flow's existing input editor while owning its own label.</summary>
    public SpecificationScenarioSignalEditor(SpecificationScenarioSignal signal, SpecificationFlowInput input, Action changed, Func<SpecificationScenarioSignalResult> result)
    {
        Signal = signal;
        _title = signal.Title;
        _delay = SpecificationDesignViewEditor.Format(signal.DelaySeconds);
        Value = new(input, signal.Value);
        _changed = changed;
        _result = result;
        // Editing the linked value triggers the owner's shared recalculation, the same as editing
        // the title or delay.
        Value.PropertyChanged += (_, _) => _changed();
    }

    /// <summary>The canonical stimulus record.</summary>
    public SpecificationScenarioSignal Signal { get; }
    /// <summary>Number or yes/no for the declared input.</summary>
    public SpecificationScenarioInputEditor Value { get; }
    /// <summary>User-visible stimulus name.</summary>
    public string Title { get => _title; set { Set(ref _title, value); _changed(); } }
    /// <summary>Seconds after the marked first state.</summary>
    public string DelaySeconds { get => _delay; set { Set(ref _delay, value); _changed(); } }
    /// <summary>Recomputes the first clock transition and branch.</summary>
    public SpecificationScenarioSignalResult? Result
    {
        get
        {
            // Bad input text makes Result null instead of throwing into the binding. Any other
            // kind of exception still propagates.
            try { return _result(); }
            catch (Exception error) when (error is ArgumentException or FormatException) { return null; }
        }
    }
    /// <summary>When the signal reaches its value, or why it does not.</summary>
    public string Status
    {
        get
        {
            // The same parse errors become the status text, so the user sees why the signal cannot
            // be timed.
            try { return _result().Status; }
            catch (Exception error) when (error is ArgumentException or FormatException) { return error.Message; }
        }
    }

    /// <summary>Notifies a result panel after equivalent and linked values change.</summary>
    internal void Refresh()
    {
        // Result and Status are computed on each read, so they must be raised here for the panel
        // to read them again.
        Changed(nameof(Result));
        Changed(nameof(Status));
    }

    /// <summary>Builds the immutable signal with its current owned value.</summary>
    public SpecificationScenarioSignal Build() => Signal with { Title = Title, Value = Value.Build().Value, DelaySeconds = SpecificationDesignViewEditor.Parse(DelaySeconds) };
}

/// <summary>Mutates one independently timed behaviour track.</summary>
public sealed class SpecificationScenarioTrackEditor : SpecificationViewForm
{
    private readonly Action _changed;

    /// <summary>Uses the shared rehearsal checker for this track.</summary>
    internal SpecificationScenarioTrackEditor(string id, string title, decimal? start, SpecificationBehaviorRehearsal rehearsal, Action changed)
    {
        Id = id;
        _title = title;
        _start = SpecificationDesignViewEditor.Format(start);
        Rehearsal = rehearsal;
        _changed = changed;
    }

    /// <summary>The stable reference mirrored on a timeline card.</summary>
    public string Id { get; }
    /// <summary>The checked offset track.</summary>
    public SpecificationBehaviorRehearsal Rehearsal { get; }
    /// <summary>False for main, whose offset is always zero and not editable.</summary>
    public bool CanEditOffset => Id != "main";
    private string _title;
    private string _start;
    private bool _selected;

    /// <summary>Whether the form belongs to the selected chip.</summary>
    public bool IsSelected { get => _selected; internal set => Set(ref _selected, value); }
    /// <summary>Editable offset-track name.</summary>
    public string Title { get => _title; set { if (CanEditOffset) { Set(ref _title, value); _changed(); } } }
    /// <summary>Offset in seconds.</summary>
    public string StartSeconds { get => _start; set { if (CanEditOffset) { Set(ref _start, value); _changed(); } } }
    /// <summary>Current editable state with a neutral offset, used for visit matching.</summary>
    internal SpecificationScenarioTrack Basis => new(Id, Title, null, Rehearsal.Flow, Rehearsal.OriginalVisits);
    /// <summary>Copies rehearsal timings into the normalized scenario.</summary>
    internal SpecificationScenarioTrack Build() => new(Id, Title, SpecificationDesignViewEditor.Parse(StartSeconds), Rehearsal.Flow, Rehearsal.BuildTrackVisits());
}

/// <summary>Converts the shared chronology result into display-only chip geometry.</summary>
public sealed partial class SpecificationScenarioTimelineCard(SpecificationTimelineVisit visit, decimal viewStart, decimal viewEnd, bool selected, bool modeConflict = false)
{
    /// <summary>True when another visit declares the same mutually exclusive supply mode now.</summary>
    public bool HasModeConflict { get; } = modeConflict;
    /// <summary>The track whose key step this chip represents.</summary>
    public string TrackId => visit.TrackId;
    /// <summary>The zero-based step number within that track.</summary>
    public int VisitIndex => visit.VisitIndex;
    /// <summary>Chip text; carets show clipped start/end.</summary>
    public string Title => (HasModeConflict ? "! " : "") + (visit.StartSeconds is { } a && a < viewStart ? "‹ " : "") + visit.StepTitle + (visit.EndSeconds is { } b && b > viewEnd ? " ›" : "");
    /// <summary>Whether the key-step form belongs to this timeline card.</summary>
    public bool IsSelected { get; } = selected;
    /// <summary>Whether the timed step lies in the present timeline's bounds.</summary>
    public bool IsInView => visit.StartSeconds is { } s && s <= viewEnd && visit.EndSeconds is { } e && e >= viewStart;
    /// <summary>The proportional width in the base-600 timeline viewport.</summary>
    public double Width => Math.Max(4, (double)(Math.Max(0, Math.Min(visit.EndSeconds ?? viewStart, viewEnd) - Math.Max(visit.StartSeconds ?? viewStart, viewStart)) / (viewEnd - viewStart) * 600));
    /// <summary>The base-600 x-position, clamped to its bounds.</summary>
    public double Left => Math.Min(600 - Width, Math.Max(0, (double)(((visit.StartSeconds ?? viewStart) - viewStart) / (viewEnd - viewStart) * 600)));
    /// <summary>Scales the base-600 track to its layout width.</summary>
    public string Style => string.Create(CultureInfo.InvariantCulture, $"left:{Left / 6:0.###}%;width:{Width / 6:0.###}%");
    /// <summary>The error or placement shown on a chip.</summary>
    public string Label => (HasModeConflict ? "Mode conflict: " : "") + (IsPlaced ? $"{visit.StepTitle} · {SpecificationDesignViewEditor.Format(visit.StartSeconds)}–{SpecificationDesignViewEditor.Format(visit.EndSeconds)} s" : visit.StepTitle + " · timing unknown");
}
