/*
 * Backs an editor for a specification's design views: behavior and signal walkthroughs, a mission
 * energy budget, power rails, analog signal chains, saved operating scenarios and a separate
 * per-flow diagram arrangement. The constructor wraps the stored or proposed views in child
 * editors and records two baselines: a JSON form snapshot for HasChanges and arrangement bytes for
 * HasArrangementChanges. Every edit goes through NotifyContent, which refreshes change flags, the
 * estimate, scenario state and selection-derived views. Build turns the current form back into a
 * validated record. Arranging, AI prompts and scenario keeping each refuse to run on stale or
 * unsaved inputs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using TorlaVo.Core.Design;

namespace TorlaVo.Specification;

public sealed class SpecificationDesignViewEditor : SpecificationViewForm
{
    /// <summary>
    /// Flow kinds offered to the UI; StartRehearsal accepts only "behavior".
    /// </summary>
    public IReadOnlyList<string> FlowKinds { get; } = ["behavior", "signal"];
    /// <summary>
    /// Replaced as a whole by Arrange; compared against _originalArrangement by byte content.
    /// </summary>
    private SpecificationFlowArrangement _arrangement;
    private readonly byte[] _originalArrangement;
    private readonly SpecificationDesignViews _original;
    private readonly string _originalForm;
    private readonly ObservableCollection<SpecificationFlowEditor> _flows;
    private readonly ObservableCollection<SpecificationLoadEditor> _loads;
    private readonly ObservableCollection<SpecificationPowerRailEditor> _rails;
    private readonly ObservableCollection<SpecificationAnalogEditor> _analog;
    /// <summary>
    /// Link targets given to every child editor: only navigation nodes of kind module, requirement
    /// or question.
    /// </summary>
    private readonly IReadOnlyList<SpecificationNode> _objects;
    private SpecificationFlowEditor _selectedFlow;
    private SpecificationStepEditor _selectedStep;
    private string _window;
    private string _sourceEnergy;
    private string _sourceAssumptions;
    private bool _showAllFlowPaths;
    /// <summary>
    /// Current rehearsal, fresh or opened from a saved scenario; null until one is started.
    /// </summary>
    private SpecificationBehaviorRehearsal? _rehearsal;
    /// <summary>
    /// Id of the saved scenario the rehearsal maps to; null means KeepScenario appends a new one
    /// instead of replacing.
    /// </summary>
    private string? _scenarioIdentity;
    /// <summary>
    /// Editors currently listed for the selected flow, synced in place by RefreshPathEditors.
    /// </summary>
    private readonly ObservableCollection<SpecificationTransitionEditor>
        _pathEditors = [];
    private readonly List<SpecificationBehaviorScenario> _scenarios = [];
    /// <summary>
    /// Fixed prompt for the energy budget; unlike the walkthrough prompts it does not depend on
    /// selection or saved state.
    /// </summary>
    public const string EnergyDiscussionPrompt =
        "Help me refine the mission energy budget with an editable " +
        "revise-energy-budget proposal. Work through source arrangement, " +
        "battery chemistry, runtime target, active and sleep loads, RF bursts, " +
        "sensor duty cycle, conversion losses, temperature and aging. Keep " +
        "unknown values null and explain assumptions. Retain surviving load " +
        "IDs from energyBudgetBasis and explicitly list removals. Group modes " +
        "only when they cannot run together. Leave earlier scenarios unchanged; " +
        "do not claim measured runtime or verified engineering.";

    /// <summary>
    /// True when the serialized arrangement differs by any byte from the one read at construction.
    /// </summary>
    public bool HasArrangementChanges =>
        !_originalArrangement.AsSpan().SequenceEqual(
            _arrangement.ExportBytes());

    public SpecificationFlowArrangement BuildArrangement() => _arrangement;

    /// <summary>
    /// Reports unsaved arrangement edits first, then whether the selected flow has its own saved
    /// entry or uses automatic layout.
    /// </summary>
    public string ArrangementStatus
    {
        get
        {
            if (HasArrangementChanges) return "Arrangement has unsaved changes.";
            return _arrangement.Flows.Any(
                    flow => flow.Id == SelectedFlow.Id)
                ? "Saved arrangement for this walkthrough."
                : "Automatic arrangement for this walkthrough.";
        }
    }

    /// <summary>
    /// Moves the selected step up or down a row, swaps the selected step's lane with a neighbour,
    /// or with "reset" drops the selected flow's saved layout. The edit starts from the diagram as
    /// currently drawn.
    /// </summary>
    public void Arrange(string action)
    {
        // Arranging needs a saved, unedited design-view state, so layout ids match what is stored.
        if (!IsPersisted || HasChanges)
            throw new InvalidOperationException(
                "Save design-view changes before arranging the walkthrough.");
        var diagram = Diagram;
        var lanes = diagram.Lanes.Select(lane => lane.Name).ToArray();
        // Rows come from drawn node positions, assuming a 65 offset and a 120 pitch, truncated
        // toward zero: Y=305 gives (305-65)/120 = 2, and Y=65 gives row 0.
        var steps = diagram.Nodes.Select(node => new SpecificationArrangedStep(
                node.Id, (int)((node.Y - 65d) / 120d)))
            .ToList();
        // Single throws if the selected step is not drawn in the diagram.
        var selected = steps.Single(step => step.Id == SelectedStep.Id);
        var lane = Array.IndexOf(lanes, SelectedStep.Lane);
        switch (action)
        {
            // Moving to a row outside 0 to 255 is ignored. If a step in the same lane already
            // holds the target row, it takes the selected step's old row, so the two swap.
            case "up" or "down":
                var row = selected.Row + (action == "up" ? -1 : 1);
                if (row is < 0 or > byte.MaxValue) return;
                var sameLane = SelectedFlow.Steps
                    .Where(step => step.Lane == SelectedStep.Lane)
                    .Select(step => step.Id).ToHashSet(StringComparer.Ordinal);
                var adjacent = steps.FirstOrDefault(
                    step => step.Row == row && sameLane.Contains(step.Id));
                if (adjacent is not null)
                    steps[steps.IndexOf(adjacent)] = adjacent with
                    {
                        Row = selected.Row
                    };
                steps[steps.IndexOf(selected)] = selected with { Row = row };
                break;
            case "left" or "right":
                // Lanes are reordered by swapping the selected step's lane with its left or right
                // neighbour; moving past either end does nothing.
                var target = lane + (action == "left" ? -1 : 1);
                if (target < 0 || target >= lanes.Length) return;
                (lanes[lane], lanes[target]) = (lanes[target], lanes[lane]);
                break;
            // Reset keeps the lane order and rows unchanged here, but the selected flow gets no
            // new entry below, so its saved layout is removed.
            case "reset":
                break;
            default:
                throw new ArgumentException(
                    "Unknown arrangement action.", nameof(action));
        }
        // Keeps other flows' saved layouts, but only for flows that still exist in the editor, so
        // removed walkthroughs lose their layout on the next arrange.
        var flows = _arrangement.Flows
            .Where(flow => flow.Id != SelectedFlow.Id &&
                Flows.Any(current => current.Id == flow.Id));
        if (action != "reset")
            flows = flows.Append(new SpecificationArrangedFlow(
                SelectedFlow.Id, lanes, steps.OrderBy(step => step.Id,
                StringComparer.Ordinal).ToArray()));
        // Entries are sorted by ordinal id so equal layouts export equal bytes and
        // HasArrangementChanges stays accurate.
        var next = _arrangement with
        {
            Flows = flows.OrderBy(flow => flow.Id,
                StringComparer.Ordinal).ToArray()
        };
        // Validation runs before assignment; if it throws, the previous arrangement stays in
        // place.
        next.Validate(Snapshot.Root);
        _arrangement = next;
        Changed(nameof(HasArrangementChanges));
        Changed(nameof(ArrangementStatus));
        Changed(nameof(Diagram));
    }

    public SpecificationDesignViewEditor(SpecificationSnapshot snapshot)
        : this(snapshot, null)
    {
    }

    /// <summary>
    /// A non-null proposal replaces the stored views as the editing baseline. IsPersisted still
    /// reflects only whether views already exist in the snapshot.
    /// </summary>
    internal SpecificationDesignViewEditor(
        SpecificationSnapshot snapshot, SpecificationDesignViews? proposal)
    {
        Snapshot = snapshot;
        var existing = SpecificationDesignViews.Read(snapshot);
        IsPersisted = existing is not null;
        // Falls back to a generated starter when nothing is proposed or stored. Later code assumes
        // the first flow has at least one step.
        _original = proposal ?? existing ?? SpecificationDesignViewStarter.Create(snapshot);
        _objects = new SpecificationNavigation(snapshot).Nodes
            .Where(value => value.Kind is "module" or "requirement" or "question")
            .ToArray();
        _flows = new(_original.Flows.Select(flow => new SpecificationFlowEditor(flow, _objects)));
        _loads = new(_original.Energy.Loads.Select(load => new SpecificationLoadEditor(load, _objects)));
        Flows = new(_flows);
        Loads = new(_loads);
        _rails = new(
            (_original.PowerRails ?? []).Select(
                rail => new SpecificationPowerRailEditor(rail, _objects)));
        PowerRails = new(_rails);
        _analog = new(
            (_original.AnalogChains ?? []).Select(
                chain => new SpecificationAnalogEditor(chain, _objects)));
        AnalogChains = new(_analog);
        // Rails and analog chains report edits through RailChanged, which reacts only to their
        // Content property. Flows and loads use FormChanged, which reacts to any property.
        foreach (var compute in _analog)
            compute.PropertyChanged += RailChanged;
        foreach (var rail in _rails) rail.PropertyChanged += RailChanged;
        foreach (SpecificationViewForm form in _flows.Cast<SpecificationViewForm>().Concat(_loads))
            Observe(form);
        // Selection starts on the first flow's first step; these are set on the fields directly,
        // skipping the setters' checks and notifications.
        _selectedFlow = Flows[0];
        _selectedStep = _selectedFlow.Steps[0];
        PathEditors = new ReadOnlyObservableCollection<SpecificationTransitionEditor>(_pathEditors);
        RefreshPathEditors();
        _window = Format(_original.Energy.WindowHours);
        _sourceEnergy = Format(_original.Energy.UsableSourceEnergyMwh);
        _sourceAssumptions = _original.Energy.SourceAssumptions;
        _scenarios.AddRange(_original.Scenarios ?? []);
        // Baseline for HasChanges, taken after all form fields and scenarios are loaded.
        _originalForm = FormContent();
        // Uses the stored arrangement or an empty one; its bytes become the baseline for
        // HasArrangementChanges.
        _arrangement = SpecificationFlowArrangement.Read(snapshot) ??
            SpecificationFlowArrangement.Empty(snapshot);
        _originalArrangement = _arrangement.ExportBytes();
    }

    public SpecificationSnapshot Snapshot { get; }
    /// <summary>
    /// Builds the AI prompt for the selected walkthrough: a revise request for saved views, an add
    /// request otherwise. Refuses while any form or arrangement edit is unsaved.
    /// </summary>
    public string DiscussionPrompt()
    {
        if (HasChanges || HasArrangementChanges)
            throw new InvalidOperationException(
                "Save or discard walkthrough edits before asking the AI to revise them.");
        return IsPersisted
            ? $"Help me refine the saved walkthrough '{SelectedFlow.Title}' " +
                $"(flow ID {SelectedFlow.Id}). Propose a revise-flow visual draft with " +
                "the existing step and path identities retained, and explicitly list " +
                "any removals. Keep unrelated walkthroughs and budgets unchanged. Ask " +
                "about unresolved startup, sleep/wake, connectivity and fault choices."
            : $"Help me create a visual walkthrough for '{SelectedFlow.Title}'. This is " +
                "a discussion starting point, not saved behavior. Propose an add-flow " +
                "draft linked to existing requirements and questions, with clear " +
                "startup, local function, sleep/wake and fault paths where relevant. " +
                "Keep unknown conditions explicit and do not assume battery ratings or " +
                "verified safety.";
    }
    public bool IsPersisted { get; }
    public ReadOnlyObservableCollection<SpecificationFlowEditor> Flows { get; }
    public IEnumerable<SpecificationStepEditor> Steps =>
        Flows.SelectMany(flow => flow.Steps);
    public ReadOnlyObservableCollection<SpecificationLoadEditor> Loads { get; }
    public ReadOnlyObservableCollection<SpecificationPowerRailEditor> PowerRails { get; }
    public ReadOnlyObservableCollection<SpecificationAnalogEditor> AnalogChains { get; }
    /// <summary>
    /// Ignores null, foreign or unchanged values. Changing the flow moves selection to the new
    /// flow's first step.
    /// </summary>
    public SpecificationFlowEditor SelectedFlow
    {
        get => _selectedFlow;
        set
        {
            if (value is null || !Flows.Contains(value) || ReferenceEquals(value, _selectedFlow)) return;
            Set(ref _selectedFlow, value);
            // The field already holds the new flow here, so the step check in SelectedStep accepts
            // this step.
            SelectedStep = value.Steps[0];
            NotifySelection();
        }
    }
    public SpecificationStepEditor SelectedStep
    {
        get => _selectedStep;
        set
        {
            // Steps outside the selected flow are silently ignored.
            if (value is null || !SelectedFlow.Steps.Contains(value)) return;
            Set(ref _selectedStep, value);
            NotifySelection();
        }
    }
    public IEnumerable<SpecificationStepEditor> VisibleSteps => SelectedFlow.Steps;
    /// <summary>
    /// Only paths leaving the selected step, built from their editors.
    /// </summary>
    public IEnumerable<SpecificationFlowTransition> Transitions =>
        SelectedFlow.Transitions.Where(value => value.From == SelectedStep.Id)
            .Select(value => value.Build());

    /// <summary>
    /// Pairs each outgoing path with its destination's title, or a prompt when no step in the flow
    /// has that id.
    /// </summary>
    public IEnumerable<SpecificationFlowPath> Paths => Transitions.Select(value => new
        SpecificationFlowPath(
            value,
            SelectedFlow.Steps.FirstOrDefault(step => step.Id == value.To)?.Title
                ?? "Choose a destination"));
    public IEnumerable<SpecificationNode> RelatedObjects => SelectedStep.Links.SelectedObjects;
    /// <summary>
    /// Passes the selected flow's saved layout, or null when it has none.
    /// </summary>
    public SpecificationFlowDiagram Diagram => SpecificationFlowDiagram.Create(
        SelectedFlow, SelectedStep.Id, _arrangement.Flows.FirstOrDefault(
            flow => flow.Id == SelectedFlow.Id));
    /// <summary>
    /// Counts paths touching the step in either direction; a self-loop is counted once.
    /// </summary>
    public string RemoveStepLabel =>
        $"Remove step and {SelectedFlow.Transitions.Count(value => value.From == SelectedStep.Id || value.To == SelectedStep.Id)} connected paths";
    /// <summary>
    /// The budget fields stay raw text so partial input can be edited; Parse runs only in Build,
    /// InputsMatch and Estimate.
    /// </summary>
    public string WindowHours
    {
        get => _window;
        set { Set(ref _window, value); NotifyContent(); }
    }
    public string SourceEnergyMwh
    {
        get => _sourceEnergy;
        set { Set(ref _sourceEnergy, value); NotifyContent(); }
    }
    public string SourceAssumptions
    {
        get => _sourceAssumptions;
        set { Set(ref _sourceAssumptions, value); NotifyContent(); }
    }
    /// <summary>
    /// Compares the JSON form snapshot against the constructor baseline, so undoing an edit by hand
    /// clears the flag.
    /// </summary>
    public bool HasChanges => FormContent() != _originalForm;
    /// <summary>
    /// Text for the energy summary. Build and parse failures are turned into their message instead
    /// of propagating.
    /// </summary>
    public string Estimate
    {
        get
        {
            try
            {
                var proposal = Build();
                var estimate = SpecificationEnergyEstimate.Calculate(
                    proposal, Snapshot.Root);
                var conflicts =
                    SpecificationOperatingModes.MissionConflicts(proposal.Energy);
                // Mode-duration conflicts take priority; no total or margin is shown while any
                // exist.
                if (conflicts.Count > 0)
                    return string.Join(" ", conflicts) +
                        " Resolve mode durations before using a mission total or source margin.";
                var unknown = string.IsNullOrWhiteSpace(WindowHours)
                    ? " Mission window unknown."
                    : "";
                // With a total, for example 1200.5 mWh, the text reads "Mission estimate: 1200.5
                // mWh." Otherwise it gives the known subtotal and the number of unknown rows.
                var total = estimate.TotalEnergyMwh is { } known
                    ? $"Mission estimate: {Format(known)} mWh."
                    : $"Incomplete estimate: {Format(estimate.KnownEnergyMwh)} mWh from known rows; {estimate.UnknownLoads} unknown rows.{unknown}";
                var margin = estimate.SourceMarginMwh is not { } value
                    ? " Source margin unknown."
                    : $" Source margin: {Format(value)} mWh.";
                return total + margin +
                    " Arithmetic from entered assumptions; no measured runtime or peak-current qualification.";
            }
            catch (Exception error) when (error is ArgumentException or FormatException)
            {
                return error.Message;
            }
        }
    }
    /// <summary>
    /// The transition must be among the current outgoing ones; the selection then moves to its
    /// destination, and Single throws if that step is missing.
    /// </summary>
    public void Follow(SpecificationFlowTransition transition)
    {
        if (!Transitions.Contains(transition))
            throw new ArgumentException("Select an outgoing transition.", nameof(transition));
        SelectedStep = SelectedFlow.Steps.Single(value => value.Id == transition.To);
    }
    /// <summary>
    /// Adds a walkthrough of kind "behavior" with one step in the "Local function" lane, capped at
    /// 32, and selects it.
    /// </summary>
    public void AddFlow()
    {
        if (_flows.Count >= 32)
            throw new InvalidOperationException("A specification supports up to 32 walkthroughs.");
        var step = new SpecificationFlowStep(
            NewId("step"), "New step", "Local function",
            "Describe the intended behavior and the choices still needing agreement.",
            DefaultLinks());
        var flow = new SpecificationFlowEditor(new SpecificationFlow(
            NewId("flow"), "New walkthrough", "behavior",
            "Describe this scenario, its starting conditions and acceptance criteria.",
            [step], []), _objects);
        Observe(flow);
        _flows.Add(flow);
        SelectedFlow = flow;
        NotifyContent();
    }
    /// <summary>
    /// Detaches the selected walkthrough's change handler and selects the first remaining one; the
    /// last walkthrough cannot be removed.
    /// </summary>
    public void RemoveFlow()
    {
        if (_flows.Count <= 1)
            throw new InvalidOperationException("Keep at least one walkthrough.");
        var selected = SelectedFlow;
        _flows.Remove(selected);
        selected.PropertyChanged -= FormChanged;
        SelectedFlow = _flows[0];
        NotifyContent();
    }
    /// <summary>
    /// New steps join the selected step's lane, up to 128 per walkthrough, and become selected.
    /// </summary>
    public void AddStep()
    {
        if (SelectedFlow.Steps.Count >= 128)
            throw new InvalidOperationException("A walkthrough supports up to 128 steps.");
        var step = new SpecificationStepEditor(SelectedFlow.Id, new SpecificationFlowStep(
            NewId("step"), "New step", SelectedStep.Lane,
            "Describe the intended behavior and unresolved choices.",
            DefaultLinks()), _objects);
        SelectedFlow.Add(step);
        SelectedStep = step;
        NotifyContent();
    }
    /// <summary>
    /// After removal the selection falls back to the first step; at least one step must remain.
    /// </summary>
    public void RemoveStep()
    {
        if (SelectedFlow.Steps.Count <= 1)
            throw new InvalidOperationException("Keep at least one step in the walkthrough.");
        SelectedFlow.Remove(SelectedStep);
        SelectedStep = SelectedFlow.Steps[0];
        NotifyContent();
    }
    /// <summary>
    /// Adds a path from the selected step, capped at 256. It points to the first other step, or
    /// back to itself when the flow has one step.
    /// </summary>
    public void AddTransition()
    {
        if (SelectedFlow.Transitions.Count >= 256)
            throw new InvalidOperationException("A walkthrough supports up to 256 paths.");
        var destination = SelectedFlow.Steps.FirstOrDefault(
            step => !ReferenceEquals(step, SelectedStep))?.Id ?? SelectedStep.Id;
        SelectedFlow.Add(new SpecificationTransitionEditor(new(
            NewId("path"), SelectedStep.Id, destination,
            "Define the trigger, guard and timing condition.",
            null)));
        NotifyContent();
    }
    /// <summary>
    /// Only paths in the selected walkthrough can be removed.
    /// </summary>
    public void RemoveTransition(SpecificationTransitionEditor transition)
    {
        if (!SelectedFlow.Transitions.Contains(transition))
            throw new ArgumentException("Select a path in this walkthrough.", nameof(transition));
        SelectedFlow.Remove(transition);
        NotifyContent();
    }
    /// <summary>
    /// Adds a load with unknown power and hours, capped at 128 rows.
    /// </summary>
    public void AddLoad()
    {
        if (_loads.Count >= 128)
            throw new InvalidOperationException("A mission budget supports up to 128 load modes.");
        var load = new SpecificationLoadEditor(new SpecificationEnergyLoad(
            NewId("load"), "New load mode", null, null,
            "Define the component or function, operating mode, duty cycle and source-side losses. Avoid double-counting other rows.",
            DefaultLinks()), _objects);
        Observe(load);
        _loads.Add(load);
        NotifyContent();
    }
    /// <summary>
    /// The load must belong to this budget, and the last row cannot be removed.
    /// </summary>
    public void RemoveLoad(SpecificationLoadEditor load)
    {
        if (!_loads.Contains(load))
            throw new ArgumentException("Select a load in this budget.", nameof(load));
        if (_loads.Count <= 1)
            throw new InvalidOperationException("Keep at least one load mode in the mission budget.");
        _loads.Remove(load);
        load.PropertyChanged -= FormChanged;
        NotifyContent();
    }
    public void AddPowerRail()
    {
        if (_rails.Count >= 32)
            throw new InvalidOperationException(
                "A specification supports up to 32 independent rails.");
        var rail = new SpecificationPowerRailEditor(new SpecificationPowerRail(
            NewId("rail"), "New power rail", "Undecided", null, null, null, null,
            null, null, null, null, null, null, null,
            "Define source arrangement, concurrent loads, tolerances, temperature and startup sequence. Values remain to be agreed.",
            DefaultLinks()), _objects);
        rail.PropertyChanged += RailChanged;
        _rails.Add(rail);
        NotifyContent();
    }
    /// <summary>
    /// Remove reports whether the rail was present, so an unknown rail throws before any handler
    /// change.
    /// </summary>
    public void RemovePowerRail(SpecificationPowerRailEditor rail)
    {
        if (!_rails.Remove(rail))
            throw new ArgumentException("Select a rail in this specification.", nameof(rail));
        rail.PropertyChanged -= RailChanged;
        NotifyContent();
    }
    /// <summary>
    /// Shared by rails and analog chains: both raise Content, and nameof yields just that member
    /// name.
    /// </summary>
    private void RailChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SpecificationPowerRailEditor.Content))
            NotifyContent();
    }
    /// <summary>
    /// Rebuilds the design views from the current form on top of the baseline, keeping any baseline
    /// fields the form does not edit. Throws on invalid numbers or on failed validation.
    /// </summary>
    public SpecificationDesignViews Build()
    {
        var view = _original with
        {
            Flows = Flows.Select(flow => flow.Build()).ToArray(),
            Energy = _original.Energy with
            {
                WindowHours = Parse(WindowHours),
                UsableSourceEnergyMwh = Parse(SourceEnergyMwh),
                SourceAssumptions = SourceAssumptions,
                Loads = Loads.Select(load => load.Build()).ToArray()
            },
            PowerRails = _original.PowerRails is null && PowerRails.Count == 0
                ? null
                : PowerRails.Select(rail => rail.Build()).ToArray(),
            AnalogChains = _original.AnalogChains is null && AnalogChains.Count == 0
                ? null
                : AnalogChains.Select(chain => chain.Build()).ToArray(),
            Scenarios = _original.Scenarios is null && _scenarios.Count == 0
                ? null
                : _scenarios.ToArray()
        };
        view.Validate(Snapshot.Root);
        return view;
    }
    /// <summary>
    /// New items link to the first top-level module; First throws if the design has none.
    /// </summary>
    private string[] DefaultLinks() =>
        [Snapshot.Root.LogicalDesignGraph.Modules.First(value => value.ParentModuleId is null).Id.ToString()];
    /// <summary>
    /// Ids are the kind plus 32 hex digits, for example "step-" followed by the digits.
    /// </summary>
    private static string NewId(string kind) => $"{kind}-{Guid.NewGuid():N}";
    private void Observe(SpecificationViewForm form) => form.PropertyChanged += FormChanged;
    private void FormChanged(object? sender, PropertyChangedEventArgs args) => NotifyContent();
    /// <summary>
    /// Serializes every editable value into one JSON string used only for equality with the
    /// baseline. Loads are keyed by their original id.
    /// </summary>
    private string FormContent() => JsonSerializer.Serialize(new
    {
        flows = Flows.Select(flow => flow.FormContent()).ToArray(),
        WindowHours, SourceEnergyMwh, SourceAssumptions,
        loads = Loads.Select(load => new
        {
            load.Original.Id, load.Title, load.PowerMw, load.ActiveHours,
            load.Assumptions, load.ExclusiveModeGroup, Links = load.Links.Build()
        }).ToArray(),
        powerRails = PowerRails.Select(rail => rail.Content).ToArray(),
        analogChains = AnalogChains.Select(chain => chain.Content).ToArray(),
        scenarios = _scenarios,
    });
    /// <summary>
    /// Order matters for listeners: change flags and estimate first, then scenario status, then
    /// selection views, including the path list rebuild.
    /// </summary>
    private void NotifyContent()
    {
        Changed(nameof(HasChanges));
        Changed(nameof(Estimate));
        NotifyScenarios();
        NotifySelection();
    }
    /// <summary>
    /// New chains start with a sensor source, no stages and an ADC with unknown values, capped at
    /// 32.
    /// </summary>
    public void AddAnalogChain()
    {
        if (_analog.Count >= 32)
            throw new InvalidOperationException(
                "A specification supports up to 32 analog signal chains.");
        var chain = new SpecificationAnalogEditor(new SpecificationAnalogChain(
            NewId("analog"), "New sensor path",
            new SpecificationAnalogSource("Sensor", "Voltage (mV)", null, null, null),
            [],
            new SpecificationAnalogAdc("ADC", null, null, null, null, null),
            "Define source range, offsets, linear limits and noise. Noise terms must be uncorrelated and integrated over the same stated bandwidth. Verify frequency response, stability, tolerances and ADC settling separately.",
            DefaultLinks()), _objects);
        chain.PropertyChanged += RailChanged;
        _analog.Add(chain);
        NotifyContent();
    }
    /// <summary>
    /// Like rail removal, an unknown chain throws before its handler is detached.
    /// </summary>
    public void RemoveAnalogChain(SpecificationAnalogEditor chain)
    {
        if (!_analog.Remove(chain))
            throw new ArgumentException("Select a signal chain in this specification.", nameof(chain));
        chain.PropertyChanged -= RailChanged;
        NotifyContent();
    }
    private void NotifySelection()
    {
        RefreshPathEditors();
        Changed(nameof(VisibleSteps));
        Changed(nameof(Transitions));
        Changed(nameof(Paths));
        Changed(nameof(RelatedObjects));
        Changed(nameof(Diagram));
        Changed(nameof(RemoveStepLabel));
        Changed(nameof(ArrangementStatus));
    }
    /// <summary>
    /// Invariant text with trailing zeros dropped, up to 28 decimals: 12.50m becomes "12.5", and
    /// null becomes an empty string.
    /// </summary>
    internal static string Format(decimal? value) => value?.ToString(
        "0.############################", CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Blank means unknown. Only a leading sign and a dot are allowed, so "1,5", "1e3" or text with
    /// a leading space throws FormatException.
    /// </summary>
    internal static decimal? Parse(string value) => string.IsNullOrWhiteSpace(value)
        ? null
        : decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)
            ? number
            : throw new FormatException("Enter a decimal number with a dot, or leave blank for unknown. Units are shown beside each field.");

    public ReadOnlyObservableCollection<SpecificationTransitionEditor> PathEditors { get; }
    public bool ShowAllFlowPaths
    {
        get => _showAllFlowPaths;
        set { Set(ref _showAllFlowPaths, value); RefreshPathEditors(); }
    }
    /// <summary>
    /// Describes either the whole walkthrough's path count or the selected step's outgoing share,
    /// with a hint when the step has none.
    /// </summary>
    public string PathScopeSummary =>
        ShowAllFlowPaths
            ? $"Showing all {SelectedFlow.Transitions.Count} paths in this walkthrough."
            : PathEditors.Count == 0
                ? "No outgoing path is defined for this step. Decide whether it ends here or needs a continuation."
                : $"Showing {PathEditors.Count} outgoing paths from the selected step, of {SelectedFlow.Transitions.Count} in this walkthrough.";
    /// <summary>
    /// Syncs the list in place instead of rebuilding it. Starting from [A,B,C] with desired [C,A],
    /// C moves from 2 to 0 giving [C,A,B], A is already at 1, and the tail B is trimmed.
    /// </summary>
    private void RefreshPathEditors()
    {
        var desired = SelectedFlow.Transitions
            .Where(path => ShowAllFlowPaths || path.From == SelectedStep.Id)
            .ToArray();
        for (var target = 0; target < desired.Length; target++)
        {
            var current = _pathEditors.IndexOf(desired[target]);
            if (current != target)
            {
                if (current >= 0) _pathEditors.Move(current, target);
                else _pathEditors.Insert(target, desired[target]);
            }
        }
        while (_pathEditors.Count > desired.Length) _pathEditors.RemoveAt(_pathEditors.Count - 1);
        Changed(nameof(PathScopeSummary));
    }

    public SpecificationBehaviorRehearsal? Rehearsal => _rehearsal;
    public bool HasRehearsal => _rehearsal is not null;
    /// <summary>
    /// Unsaved views get a generic prompt. Otherwise the prompt revises the tracked scenario if it
    /// is among the baseline's saved ones, else it proposes a new one from the selected
    /// walkthrough.
    /// </summary>
    public string ScenarioDiscussionPrompt()
    {
        if (!IsPersisted)
            return
                "Help me agree and save behavior walkthroughs and source-budget inputs, then propose an editable operating scenario. Keep unknown timing and source ratings explicit.";
        var tracked = _original.Scenarios?.SingleOrDefault(
            scenario => scenario.Id == _scenarioIdentity);
        return tracked is null
            ? $"Propose an add-scenario example using saved behavior walkthrough {SelectedFlow.Id} ({SelectedFlow.Title}). Discuss startup, sleep, faults and overlapping activity where useful. Keep timing and activity assumptions explicit and unknown values null. Use current saved source loads and respect their mutually exclusive mode groups; do not change their ratings or claim verified hardware behavior."
            : $"Help me refine saved scenario {tracked.Id} ({tracked.Title}) with a revise-scenario proposal. Use current saved behavior and source-budget inputs, respecting mutually exclusive mode groups. Preserve surviving track IDs and list removedTrackIds explicitly. Discuss unknowns and changes before accepting; do not claim measured behavior.";
    }
    /// <summary>
    /// Each saved scenario is flagged by whether the current walkthrough and budget inputs still
    /// match the ones it was built on.
    /// </summary>
    public IEnumerable<SpecificationSavedScenario> SavedScenarios =>
        _scenarios.Select(scenario => new SpecificationSavedScenario(
            scenario, InputsMatch(scenario)));
    public string RehearsalSourceStatus =>
        _rehearsal is null
            ? "Start from the selected step to try an operating scenario."
            : !InputsMatch(_rehearsal.Basis)
                ? "Walkthrough or source-budget inputs changed. The original example remains available; start a new rehearsal before keeping a scenario for the current inputs."
                : "This rehearsal uses the current walkthrough and source-budget inputs.";
    /// <summary>
    /// Starts a rehearsal from the selected step with a placeholder id. Only behavior walkthroughs
    /// are allowed, and Build must succeed first.
    /// </summary>
    public void StartRehearsal()
    {
        if (SelectedFlow.Kind != "behavior")
            throw new InvalidOperationException(
                "Choose a behavior walkthrough to rehearse startup, faults or power modes.");
        var view = Build();
        // Clearing the identity makes the next KeepScenario add a new scenario rather than
        // overwrite the one last opened.
        _scenarioIdentity = null;
        _rehearsal = new(new SpecificationBehaviorScenario(
            "temporary", $"{SelectedFlow.Title} example",
            view.Flows.Single(flow => flow.Id == SelectedFlow.Id), view.Energy,
            [new(SelectedStep.Id, null, null, null, null)], "",
            "Durations and load activity are proposed assumptions. Confirm sequencing, timing and actual hardware behavior separately."));
        NotifyScenarios();
    }

    /// <summary>
    /// Opens a saved scenario; its id is tracked so keeping it again replaces it in place. Single
    /// throws if it is no longer saved.
    /// </summary>
    public void OpenScenario(SpecificationSavedScenario selected)
    {
        var scenario = _scenarios.Single(value => value.Id == selected.Scenario.Id);
        _scenarioIdentity = scenario.Id;
        _rehearsal = new SpecificationBehaviorRehearsal(scenario);
        NotifyScenarios();
    }

    /// <summary>
    /// Adds a track for the selected flow and step, only when the rehearsal's basis still matches
    /// current inputs.
    /// </summary>
    public void AddParallelTrack()
    {
        if (_rehearsal is null)
            throw new InvalidOperationException("Start a rehearsal first.");
        if (!InputsMatch(_rehearsal.Basis))
            throw new InvalidOperationException(
                "Start a new rehearsal with the current walkthrough and source-budget inputs before adding a track.");
        var view = Build();
        _rehearsal.AddTrack(view.Flows.Single(
            flow => flow.Id == SelectedFlow.Id), SelectedStep.Id);
        NotifyScenarios();
    }

    /// <summary>
    /// Stores the rehearsal as a scenario. It replaces the tracked one and keeps its id, or appends
    /// with a new id when at most sixteen are saved.
    /// </summary>
    public void KeepScenario()
    {
        if (_rehearsal is null)
            throw new InvalidOperationException("Start a rehearsal first.");
        var scenario = _rehearsal.Build();
        if (!InputsMatch(scenario))
            throw new InvalidOperationException(
                "Start a new rehearsal with the current walkthrough and source-budget inputs before keeping it.");
        var index = _scenarios.FindIndex(value => value.Id == _scenarioIdentity);
        if (index < 0 && _scenarios.Count >= 16)
            throw new InvalidOperationException(
                "Keep at most sixteen scenarios. Remove an earlier example before adding another.");
        // The placeholder id from StartRehearsal is replaced here, before validation.
        scenario = scenario with { Id = index >= 0 ? _scenarios[index].Id : NewId("scenario") };
        scenario.Validate(Snapshot.Root);
        if (index >= 0) _scenarios[index] = scenario; else _scenarios.Add(scenario);
        // Tracking the stored id makes repeated keeps update the same entry.
        _scenarioIdentity = scenario.Id;
        NotifyContent();
    }

    /// <summary>
    /// Removes by id; untracks it if it was the open scenario.
    /// </summary>
    public void RemoveScenario(SpecificationSavedScenario selected)
    {
        if (_scenarios.RemoveAll(value => value.Id == selected.Scenario.Id) == 0)
            throw new ArgumentException("Choose a saved scenario.");
        if (_scenarioIdentity == selected.Scenario.Id) _scenarioIdentity = null;
        NotifyContent();
    }

    /// <summary>
    /// Rebuilds only the flows and energy budget, without running Build's validation, and lets the
    /// scenario compare itself with them. Unparsable numbers or argument errors count as a mismatch
    /// instead of throwing.
    /// </summary>
    private bool InputsMatch(SpecificationBehaviorScenario scenario)
    {
        try
        {
            var current = _original with
            {
                Flows = Flows.Select(flow => flow.Build()).ToArray(),
                Energy = _original.Energy with
                {
                    WindowHours = Parse(WindowHours),
                    UsableSourceEnergyMwh = Parse(SourceEnergyMwh),
                    SourceAssumptions = SourceAssumptions,
                    Loads = Loads.Select(load => load.Build()).ToArray()
                }
            };
            return scenario.InputsMatch(current);
        }
        catch (Exception error) when (error is ArgumentException or FormatException)
        {
            return false;
        }
    }

    private void NotifyScenarios()
    {
        Changed(nameof(Rehearsal));
        Changed(nameof(HasRehearsal));
        Changed(nameof(SavedScenarios));
        Changed(nameof(RehearsalSourceStatus));
    }
}
