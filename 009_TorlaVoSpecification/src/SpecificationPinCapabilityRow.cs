/*
 * Edits one physical pin's capability as form fields and converts them back to an immutable
 * capability. The row holds the pin's locator, the leave-open flag and a list of function editors,
 * and each editor holds the text fields of one function. Any edit inside an editor is re-raised on
 * the row as a Functions change, so anything watching the row sees nested edits too. The row's
 * Build calls Build on each editor in list order.
 */
using System.Collections.ObjectModel;

namespace TorlaVo.Specification;

public sealed class SpecificationPinCapabilityRow : SpecificationViewForm
{
    private readonly ObservableCollection<SpecificationPinFunctionEditor> _functions;
    private string _locator;
    private bool _mayLeaveOpen;

    public SpecificationPinCapabilityRow(
        SpecificationElectricalPinView pin,
        SpecificationPinCapability? previous)
    {
        Pin = pin;
        // With no previous capability, the locator starts empty, leave-open starts false, and the
        // list is seeded with one function taken from the pin's current function, direction and
        // signal type.
        _locator = previous?.Locator ?? "";
        _mayLeaveOpen = previous?.MayLeaveOpen ?? false;
        _functions = new ObservableCollection<SpecificationPinFunctionEditor>((previous?.Functions ??
            [
                new SpecificationPinFunction(pin.Function, pin.Direction, pin.SignalType)
            ]).Select(function => new SpecificationPinFunctionEditor(function)));
        Functions = new ReadOnlyObservableCollection<SpecificationPinFunctionEditor>(_functions);
        // Every path that adds an editor (here, AddFunction and Use) subscribes it, and
        // RemoveFunction and Use unsubscribe the editors they drop.
        foreach (var function in _functions) function.PropertyChanged += FunctionChanged;
    }

    public SpecificationElectricalPinView Pin { get; }
    public string Title => "Pin " + Pin.Number;
    public string Current => Pin.Function + " · " + Pin.Net;
    public string Locator
    {
        get => _locator;
        set => Set(ref _locator, value);
    }
    public bool MayLeaveOpen
    {
        get => _mayLeaveOpen;
        set => Set(ref _mayLeaveOpen, value);
    }
    public ReadOnlyObservableCollection<SpecificationPinFunctionEditor> Functions { get; }

    public void AddFunction()
    {
        // Adding is silently ignored once the list holds 64 editors.
        if (_functions.Count >= 64) return;
        // A new function starts with an empty name and passive direction and signal type.
        var function = new SpecificationPinFunctionEditor(new SpecificationPinFunction("", "passive", "passive"));
        function.PropertyChanged += FunctionChanged;
        _functions.Add(function);
        Changed(nameof(Functions));
    }

    public void RemoveFunction(SpecificationPinFunctionEditor function)
    {
        // An editor that isn't in the list is ignored and raises no notification.
        if (!_functions.Remove(function)) return;
        function.PropertyChanged -= FunctionChanged;
        Changed(nameof(Functions));
    }

    public SpecificationPinCapability Build() => new(
        Pin.Id,
        Locator,
        MayLeaveOpen,
        _functions.Select(function => function.Build()).ToArray());

    public void Use(SpecificationPinDraftSuggestion suggestion)
    {
        // The pin check runs before anything is cleared, so a mismatched suggestion leaves the row
        // unchanged.
        if (suggestion.PinId != Pin.Id)
            throw new ArgumentException("Choose the matching physical pin.");
        // Handlers are detached before Clear so discarded editors stop raising Functions changes.
        foreach (var previous in _functions)
            previous.PropertyChanged -= FunctionChanged;
        _functions.Clear();
        foreach (var function in suggestion.Functions)
        {
            var item = new SpecificationPinFunctionEditor(function);
            item.PropertyChanged += FunctionChanged;
            _functions.Add(item);
        }
        Locator = suggestion.Locator;
        MayLeaveOpen = suggestion.MayLeaveOpen;
        Changed(nameof(Functions));
    }

    /// <summary>
    /// A change to any property of any editor, whatever its name, is reported as a change to
    /// Functions.
    /// </summary>
    private void FunctionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        => Changed(nameof(Functions));
}

public sealed class SpecificationPinFunctionEditor : SpecificationViewForm
{
    /// <summary>
    /// Resource, Mode and Signal arrive as nullable values and are held as empty strings while they
    /// are edited.
    /// </summary>
    private string _function, _direction, _signalType, _resource, _mode, _signal;
    public SpecificationPinFunctionEditor(SpecificationPinFunction function)
    {
        _function = function.Function;
        _direction = function.Direction;
        _signalType = function.SignalType;
        _resource = function.Resource ?? "";
        _mode = function.Mode ?? "";
        _signal = function.Signal ?? "";
    }
    public string Function { get => _function; set => Set(ref _function, value); }
    public string Direction { get => _direction; set => Set(ref _direction, value); }
    public string SignalType { get => _signalType; set => Set(ref _signalType, value); }
    public string Resource { get => _resource; set => Set(ref _resource, value); }
    public string Mode { get => _mode; set => Set(ref _mode, value); }
    public string Signal { get => _signal; set => Set(ref _signal, value); }
    /// <summary>
    /// Direction and signal type choices come from the electrical pin editor's lists.
    /// </summary>
    public static IReadOnlyList<string> Directions => SpecificationElectricalPinEditor.Directions;
    public static IReadOnlyList<string> SignalTypes => SpecificationElectricalPinEditor.SignalTypes;
    public SpecificationPinFunction Build() => new(
        Function,
        Direction,
        SignalType,
        Empty(Resource),
        Empty(Mode),
        Empty(Signal));
    /// <summary>
    /// Blank or whitespace-only text builds as null. For example, "" or "  " becomes null, while
    /// "SPI1" is kept as it is.
    /// </summary>
    private static string? Empty(string value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}
