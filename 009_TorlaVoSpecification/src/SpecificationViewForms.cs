/*
 * Lets a form edit copies of fields taken from immutable specification records (flows, steps,
 * transitions, energy loads and object links), then produce updated records through `with`
 * expressions. A flow editor owns its step, transition and input editors and subscribes to their
 * change events, re-raising them as a FormContent change; a step change also makes every
 * transition re-announce its Route text. A transition's conditions are loaded only when
 * InitializeConditions first hands it the owning flow, and the flow does this in its constructor
 * and whenever a transition is added. An input that any condition still uses cannot be removed.
 * Editing an input refreshes every condition's input.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TorlaVo.Specification;

public sealed class SpecificationFlowEditor : SpecificationViewForm
{
    /// <summary>
    /// The record the editor was opened from; Build copies it, so members the form does not edit,
    /// such as Id, pass through unchanged.
    /// </summary>
    private readonly SpecificationFlow _original;
    private readonly ObservableCollection<SpecificationStepEditor> _steps;
    private readonly ObservableCollection<SpecificationTransitionEditor> _transitions;
    private string _title;
    private string _kind;
    private string _purpose;
    private readonly ObservableCollection<SpecificationFlowInputEditor> _inputs = new();

    public SpecificationFlowEditor(
        SpecificationFlow original,
        IReadOnlyList<SpecificationNode> objects)
    {
        _original = original;
        _title = original.Title;
        _kind = original.Kind;
        _purpose = original.Purpose;
        // Each step editor receives the full object list, so its Links editor offers every object
        // as a choice.
        _steps = new ObservableCollection<SpecificationStepEditor>(
            original.Steps.Select(step => new SpecificationStepEditor(original.Id, step, objects)));
        _transitions = new ObservableCollection<SpecificationTransitionEditor>(
            original.Transitions.Select(
                transition => new SpecificationTransitionEditor(transition)));
        Steps = new ReadOnlyObservableCollection<SpecificationStepEditor>(_steps);
        Transitions = new ReadOnlyObservableCollection<SpecificationTransitionEditor>(_transitions);
        // Runs after Transitions is assigned because it iterates it, and it loads the inputs
        // before initializing the transitions, so the conditions built there see a filled Inputs
        // collection.
        InitializeConditions(original);
        // Only steps and transitions are observed here; input editors are subscribed one by one in
        // AddInput, with their own handler.
        foreach (var child in _steps.Cast<SpecificationViewForm>().Concat(_transitions))
            Observe(child);
    }

    public string Id => _original.Id;

    public string Title
    {
        get => _title;
        set => Set(ref _title, value, nameof(Title));
    }

    public string Kind
    {
        get => _kind;
        set => Set(ref _kind, value, nameof(Kind));
    }

    public string Purpose
    {
        get => _purpose;
        set => Set(ref _purpose, value, nameof(Purpose));
    }

    public ReadOnlyObservableCollection<SpecificationStepEditor> Steps { get; }
    public ReadOnlyObservableCollection<SpecificationTransitionEditor> Transitions { get; }

    /// <summary>
    /// The step is subscribed before it joins the list, so its later edits raise FormContent;
    /// adding it raises only Steps.
    /// </summary>
    internal void Add(SpecificationStepEditor step)
    {
        Observe(step);
        _steps.Add(step);
        Changed(nameof(Steps));
    }

    /// <summary>
    /// A transition whose conditions were already loaded keeps the flow it got then, because
    /// InitializeConditions returns early on a second call.
    /// </summary>
    internal void Add(SpecificationTransitionEditor transition)
    {
        transition.InitializeConditions(this);
        Observe(transition);
        _transitions.Add(transition);
        Changed(nameof(Transitions));
    }

    /// <summary>
    /// Unsubscribing first stops a removed transition from raising FormContent on this flow
    /// afterwards.
    /// </summary>
    internal void Remove(SpecificationTransitionEditor transition)
    {
        transition.PropertyChanged -= ChildChanged;
        _transitions.Remove(transition);
        Changed(nameof(Transitions));
    }

    /// <summary>
    /// Every transition that starts or ends at the step is removed with it. ToArray snapshots the
    /// matches because Remove changes _transitions, and changing it while enumerating it would
    /// throw.
    /// </summary>
    internal void Remove(SpecificationStepEditor step)
    {
        foreach (var transition in _transitions
                     .Where(value => value.From == step.Id || value.To == step.Id)
                     .ToArray())
            Remove(transition);
        step.PropertyChanged -= ChildChanged;
        _steps.Remove(step);
        Changed(nameof(Steps));
    }

    /// <summary>
    /// Inputs stays null only when the original had none and none exist now. An original with null
    /// inputs, one input added and then removed, rebuilds as null; an original with an empty list
    /// rebuilds as an empty array.
    /// </summary>
    public SpecificationFlow Build() => _original with
    {
        Title = Title,
        Kind = Kind,
        Purpose = Purpose,
        Steps = Steps.Select(step => step.Build()).ToArray(),
        Transitions = Transitions.Select(transition => transition.Build()).ToArray(),
        Inputs = _original.Inputs == null && Inputs.Count == 0
            ? null
            : Inputs.Select(input => input.Build()).ToArray()
    };

    private void Observe(SpecificationViewForm form) => form.PropertyChanged += ChildChanged;

    /// <summary>
    /// Any child edit raises FormContent. A step edit also raises Route on each transition, because
    /// routes display step titles.
    /// </summary>
    private void ChildChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (sender is SpecificationStepEditor)
            foreach (var transition in Transitions)
                transition.RefreshRoute();
        Changed(nameof(FormContent));
    }

    /// <summary>
    /// Assigned in InitializeConditions, which the constructor calls, so it is never null after
    /// construction.
    /// </summary>
    public ReadOnlyObservableCollection<SpecificationFlowInputEditor> Inputs { get; private set; }

    /// <summary>
    /// Steps and inputs appear as built records, while transitions supply their own FormContent,
    /// which shows the conditions as they are being edited.
    /// </summary>
    public object FormContent() => new
    {
        Id = Id,
        Title = Title,
        Kind = Kind,
        Purpose = Purpose,
        Steps = Steps.Select(step => step.Build()).ToArray(),
        Inputs = Inputs.Select(input => input.Build()).ToArray(),
        Transitions = Transitions.Select(path => path.FormContent()).ToArray()
    };

    private void InitializeConditions(SpecificationFlow original)
    {
        Inputs = new ReadOnlyObservableCollection<SpecificationFlowInputEditor>(_inputs);
        // A null input list on the record is treated as empty. No change is raised here because
        // nothing observes the editor yet.
        foreach (var input in original.Inputs ?? [])
            AddInput(input);
        foreach (var transition in Transitions)
            transition.InitializeConditions(this);
    }

    /// <summary>
    /// A new input gets an id from a 32-digit hex GUID and starts with kind "switch". The count is
    /// checked first, so a 33rd input throws and the collection is left as it was.
    /// </summary>
    public void AddInput()
    {
        if (_inputs.Count >= 32)
            throw new InvalidOperationException("Use at most 32 inputs in a walkthrough.");
        AddInput(new SpecificationFlowInput(
            "input-" + Guid.NewGuid().ToString("N"),
            "New condition input",
            "switch",
            ""));
        Changed(nameof(FormContent));
    }

    /// <summary>
    /// Subscribes the editor so its edits reach the transitions. Raising a change is left to the
    /// public AddInput.
    /// </summary>
    private void AddInput(SpecificationFlowInput input)
    {
        var editor = new SpecificationFlowInputEditor(input);
        editor.PropertyChanged += InputChanged;
        _inputs.Add(editor);
    }

    /// <summary>
    /// Each transition then asks its condition editors to refresh their input, so they pick up the
    /// edited input.
    /// </summary>
    private void InputChanged(object? sender, PropertyChangedEventArgs args)
    {
        foreach (var transition in Transitions)
            transition.RefreshInputs();
        Changed(nameof(FormContent));
    }

    /// <summary>
    /// The usage check comes before the membership check, so a foreign input whose Id is still used
    /// by a condition here raises InvalidOperationException, not ArgumentException.
    /// </summary>
    public void RemoveInput(SpecificationFlowInputEditor input)
    {
        if (Transitions.Any(path => path.Conditions.Any(condition => condition.InputId == input.Id)))
            throw new InvalidOperationException(
                "Remove or reassign the conditions using this input before removing it.");
        if (!_inputs.Remove(input))
            throw new ArgumentException("Choose an input in this walkthrough.");
        input.PropertyChanged -= InputChanged;
        Changed(nameof(FormContent));
    }

    /// <summary>
    /// InitializeConditions does nothing if the path is already loaded. The path's AddCondition
    /// then throws if the flow has no inputs or the path already holds 16 conditions.
    /// </summary>
    public void AddCondition(SpecificationTransitionEditor path)
    {
        if (!Transitions.Contains(path))
            throw new ArgumentException("Choose a path in this walkthrough.");
        path.InitializeConditions(this);
        path.AddCondition();
    }
}

public sealed class SpecificationStepEditor : SpecificationViewForm
{
    private string _title;
    private string _lane;
    private string _intent;

    public SpecificationStepEditor(
        string flowId,
        SpecificationFlowStep original,
        IReadOnlyList<SpecificationNode> objects)
    {
        FlowId = flowId;
        Original = original;
        _title = original.Title;
        _lane = original.Lane;
        _intent = original.Intent;
        Links = new SpecificationObjectLinksEditor(original.RelatedObjectIds, objects);
        // Link toggles come back as a Links change, and the owning flow treats this as a step
        // change, so routes refresh and FormContent is raised.
        Links.PropertyChanged += (_, _) => Changed(nameof(Links));
    }

    public string FlowId { get; }
    public SpecificationFlowStep Original { get; }
    public string Id => Original.Id;

    public string Title
    {
        get => _title;
        set => Set(ref _title, value, nameof(Title));
    }

    public string Lane
    {
        get => _lane;
        set => Set(ref _lane, value, nameof(Lane));
    }

    public string Intent
    {
        get => _intent;
        set => Set(ref _intent, value, nameof(Intent));
    }

    public SpecificationObjectLinksEditor Links { get; }

    /// <summary>
    /// Id and any fields the form does not edit come from Original; RelatedObjectIds follow the
    /// order given by the links editor.
    /// </summary>
    public SpecificationFlowStep Build() => Original with
    {
        Title = Title,
        Lane = Lane,
        Intent = Intent,
        RelatedObjectIds = Links.Build()
    };
}

public sealed class SpecificationTransitionEditor : SpecificationViewForm
{
    private readonly SpecificationFlowTransition _original;
    private string _from;
    private string _to;
    private string _trigger;
    /// <summary>
    /// Null until InitializeConditions runs. While it is null, Build and FormContent fall back to
    /// the record's own conditions.
    /// </summary>
    private ObservableCollection<SpecificationConditionEditor>? _conditions;
    /// <summary>
    /// Supplies the step titles for Route and the default input for AddCondition. It is set once,
    /// on the first InitializeConditions call.
    /// </summary>
    private SpecificationFlowEditor? _flow;

    public SpecificationTransitionEditor(SpecificationFlowTransition original)
    {
        _original = original;
        _from = _original.From;
        _to = _original.To;
        _trigger = _original.Trigger;
    }

    public string Id => _original.Id;

    public string From
    {
        get => _from;
        set
        {
            // A null assignment is ignored and the current endpoint is kept; otherwise Route is
            // also raised so its label follows.
            if (value == null)
                return;
            Set(ref _from, value, nameof(From));
            Changed(nameof(Route));
        }
    }

    public string To
    {
        get => _to;
        set
        {
            // Same rule as From: a null value leaves the endpoint unchanged.
            if (value == null)
                return;
            Set(ref _to, value, nameof(To));
            Changed(nameof(Route));
        }
    }

    public string Trigger
    {
        get => _trigger;
        set => Set(ref _trigger, value, nameof(Trigger));
    }

    public SpecificationFlowTransition Build() => _original with
    {
        From = From,
        To = To,
        Trigger = Trigger,
        Conditions = BuildConditions()
    };

    /// <summary>
    /// Before the conditions are loaded this yields a fresh empty collection, so callers such as
    /// RemoveInput can enumerate it without a null check.
    /// </summary>
    public IEnumerable<SpecificationConditionEditor> Conditions =>
        _conditions ?? new ObservableCollection<SpecificationConditionEditor>();

    /// <summary>
    /// Each end shows the matching step's title, or the raw id if there is no flow or no matching
    /// step. With From "s1" titled "Start" and To "s9" missing, this gives "Start → s9".
    /// SingleOrDefault throws if two steps share an id.
    /// </summary>
    public string Route =>
        $"{_flow?.Steps.SingleOrDefault(step => step.Id == From)?.Title ?? From} → " +
        $"{_flow?.Steps.SingleOrDefault(step => step.Id == To)?.Title ?? To}";

    internal void RefreshRoute() => Changed(nameof(Route));

    public object FormContent() => new
    {
        Id = Id,
        From = From,
        To = To,
        Trigger = Trigger,
        Conditions = _conditions is null
            ? (object?)_original.Conditions
            : _conditions.Select<SpecificationConditionEditor, object>(condition => condition.FormContent).ToArray()
    };

    /// <summary>
    /// Three cases: not loaded, the original list as it is; original null and no conditions now,
    /// null; otherwise a new array, possibly empty.
    /// </summary>
    private IReadOnlyList<SpecificationPathCondition>? BuildConditions() =>
        _conditions is null
            ? _original.Conditions
            : _original.Conditions is null && _conditions.Count == 0
                ? null
                : _conditions.Select(condition => condition.Build()).ToArray();

    /// <summary>
    /// Only the first call counts, so condition editors are never built twice or rebound to a
    /// different flow.
    /// </summary>
    internal void InitializeConditions(SpecificationFlowEditor flow)
    {
        if (_conditions is not null)
            return;
        _flow = flow;
        _conditions = [];
        foreach (var condition in _original.Conditions ?? [])
            Add(condition);
    }

    /// <summary>
    /// A new condition always targets the first input. A "switch" input gets "yes" with a null
    /// value; any other kind gets "ge" with 0.
    /// </summary>
    internal void AddCondition()
    {
        if (_conditions is null || _flow is null || _flow.Inputs.Count == 0)
            throw new InvalidOperationException("Add an input before adding a path condition.");
        if (_conditions.Count >= 16)
            throw new InvalidOperationException("Use at most sixteen conditions on a path.");
        var input = _flow.Inputs[0];
        var switchInput = input.Kind == "switch";
        Add(new SpecificationPathCondition(
            "condition-" + Guid.NewGuid().ToString("N"),
            input.Id,
            switchInput ? "yes" : "ge",
            switchInput ? null : 0m));
        Changed(nameof(Conditions));
    }

    /// <summary>
    /// The null-forgiving operator relies on both callers running only after InitializeConditions
    /// has created _conditions and set _flow.
    /// </summary>
    private void Add(SpecificationPathCondition condition)
    {
        var editor = new SpecificationConditionEditor(condition, _flow);
        editor.PropertyChanged += ConditionChanged;
        _conditions!.Add(editor);
    }

    private void ConditionChanged(object? sender, PropertyChangedEventArgs args) => Changed(nameof(Conditions));

    /// <summary>
    /// Does nothing until the conditions are loaded, since no condition editors exist yet.
    /// </summary>
    internal void RefreshInputs()
    {
        if (_conditions is null)
            return;
        foreach (var condition in _conditions)
            condition.RefreshInput();
    }

    /// <summary>
    /// A condition that is not held here, or a path not yet loaded, throws before the unsubscribe,
    /// so only a condition actually removed is detached.
    /// </summary>
    public void RemoveCondition(SpecificationConditionEditor condition)
    {
        if (_conditions?.Remove(condition) != true)
            throw new ArgumentException("Choose a condition on this path.");
        condition.PropertyChanged -= ConditionChanged;
        Changed(nameof(Conditions));
    }
}

public sealed class SpecificationLoadEditor : SpecificationViewForm
{
    private string _title;
    /// <summary>
    /// Power and hours are kept as text for the form; they are converted to numbers only in Build.
    /// </summary>
    private string _power;
    private string _hours;
    private string _assumptions;
    private string _modeGroup;

    public SpecificationLoadEditor(
        SpecificationEnergyLoad original,
        IReadOnlyList<SpecificationNode> objects)
    {
        Original = original;
        _title = original.Title;
        _power = SpecificationDesignViewEditor.Format(original.SourcePowerMw);
        _hours = SpecificationDesignViewEditor.Format(original.ActiveHours);
        _assumptions = original.Assumptions;
        // A missing mode group is shown as an empty string, and Build turns a blank one back into
        // null and trims any other value.
        _modeGroup = original.ExclusiveModeGroup ?? "";
        Links = new SpecificationObjectLinksEditor(original.RelatedObjectIds, objects);
        Links.PropertyChanged += (_, _) => Changed(nameof(Links));
    }

    public SpecificationEnergyLoad Original { get; }

    public string Title
    {
        get => _title;
        set => Set(ref _title, value, nameof(Title));
    }

    public string PowerMw
    {
        get => _power;
        set => Set(ref _power, value, nameof(PowerMw));
    }

    public string ActiveHours
    {
        get => _hours;
        set => Set(ref _hours, value, nameof(ActiveHours));
    }

    public string Assumptions
    {
        get => _assumptions;
        set => Set(ref _assumptions, value, nameof(Assumptions));
    }

    public string ExclusiveModeGroup
    {
        get => _modeGroup;
        set => Set(ref _modeGroup, value, nameof(ExclusiveModeGroup));
    }

    public SpecificationObjectLinksEditor Links { get; }

    /// <summary>
    /// If PowerMw or ActiveHours hold text that Parse cannot handle, Build depends on how Parse
    /// treats that text.
    /// </summary>
    public SpecificationEnergyLoad Build() => Original with
    {
        Title = Title,
        SourcePowerMw = SpecificationDesignViewEditor.Parse(PowerMw),
        ActiveHours = SpecificationDesignViewEditor.Parse(ActiveHours),
        Assumptions = Assumptions,
        RelatedObjectIds = Links.Build(),
        ExclusiveModeGroup = string.IsNullOrWhiteSpace(ExclusiveModeGroup)
            ? null
            : ExclusiveModeGroup.Trim()
    };
}

public sealed class SpecificationObjectLinksEditor : SpecificationViewForm
{
    private readonly IReadOnlyList<string> _originalIds;

    public SpecificationObjectLinksEditor(
        IReadOnlyList<string> originalIds,
        IReadOnlyList<SpecificationNode> objects)
    {
        _originalIds = originalIds;
        // One choice per object, checked when the object's ObjectId string appears among the
        // original ids.
        Choices = objects
            .Select(node => new SpecificationObjectChoice(
                node,
                originalIds.Contains(node.Selection.ObjectId.ToString())))
            .ToArray();
        // Toggling any choice raises SelectedObjects, which the owning step or load editor
        // re-raises as Links.
        foreach (var choice in Choices)
            choice.PropertyChanged += (_, _) => Changed(nameof(SelectedObjects));
    }

    public IReadOnlyList<SpecificationObjectChoice> Choices { get; }

    public IEnumerable<SpecificationNode> SelectedObjects =>
        Choices.Where(value => value.Include).Select(value => value.Node);

    /// <summary>
    /// Original ids that are still selected keep their original order, and newly selected ids
    /// follow in ordinal order. With original ["c","a"] and selection {a,b,c,d}, the result is
    /// ["c","a","b","d"]. Original ids that match no object are dropped.
    /// </summary>
    public IReadOnlyList<string> Build()
    {
        var current = SelectedObjects.Select(value => value.Selection.ObjectId.ToString())
            .ToHashSet(StringComparer.Ordinal);
        return _originalIds.Where(current.Contains)
            .Concat(current.Where(value => !_originalIds.Contains(value)).Order(StringComparer.Ordinal))
            .ToArray();
    }
}

/// <summary>
/// One selectable object row; Label joins kind and label, for example "Pump: P-1".
/// </summary>
public sealed class SpecificationObjectChoice(SpecificationNode node, bool include) : SpecificationViewForm
{
    private bool _include = include;

    public SpecificationNode Node { get; } = node;
    public string Label => Node.Kind + ": " + Node.Label;

    public bool Include
    {
        get => _include;
        set => Set(ref _include, value, nameof(Include));
    }
}
