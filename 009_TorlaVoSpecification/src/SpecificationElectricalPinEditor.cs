/*
 * Holds the editable electrical description of one connection pin and turns it into a
 * SpecificationElectricalPinChoice. The constructor fixes the pin's net and creates a voltage
 * editor and an input-tie editor, re-raising their change events as changes of the matching
 * property. Build reads the current field values together with both sub-editors' results.
 */
using System.Collections.Generic;

namespace TorlaVo.Specification;

public sealed class SpecificationElectricalPinEditor : SpecificationViewForm
{
    /// <summary>
    /// Fixed option lists shared by every instance; the Direction and SignalType setters accept any
    /// string.
    /// </summary>
    public static IReadOnlyList<string> Directions { get; } = ["input", "output", "bidirectional", "passive", "power-input", "power-output", "open-drain"];
    public static IReadOnlyList<string> SignalTypes { get; } = ["analog", "digital", "power", "ground", "passive", "clock", "differential"];
    public SpecificationPinVoltageEditor Voltage { get; }
    public SpecificationPinInputTieEditor InputTie { get; }
    public SpecificationConnectionPin Source { get; }
    public string Number => Source.Number;
    public string Label => "Pin " + Number + " · " + Source.Name + " · " + (IsNoConnect ? "Intentionally open" : Net);
    public string Net { get; }
    public bool CanBeNoConnect { get; }
    private string _function;
    private bool _noConnect;
    private string _direction = "", _signal = "", _domain = "", _noConnectReason = "";

    public SpecificationElectricalPinEditor(SpecificationConnectionPin source, string net, SpecificationSnapshot? snapshot = null, IReadOnlyList<SpecificationReviewSourceChoice>? sources = null)
    {
        Source = source;
        // A blank or whitespace net marks the pin as one that may be no-connect. For example, net
        // "  " gives Net "Unassigned" and CanBeNoConnect true.
        CanBeNoConnect = string.IsNullOrWhiteSpace(net);
        Net = CanBeNoConnect ? "Unassigned" : net;
        // Function starts as the library pin name, so an untouched editor builds with that name.
        _function = source.Name;
        Voltage = new SpecificationPinVoltageEditor(snapshot, null, null, sources);
        Voltage.PropertyChanged += (_, _) => Changed(nameof(Voltage));
        InputTie = new SpecificationPinInputTieEditor(null);
        InputTie.PropertyChanged += (_, _) => Changed(nameof(InputTie));
    }
    /// <summary>
    /// Label includes the no-connect state, so this setter also raises a Label change.
    /// </summary>
    public bool IsNoConnect { get => _noConnect; set { Set(ref _noConnect, value); Changed(nameof(Label)); } }
    public string NoConnectReason { get => _noConnectReason; set => Set(ref _noConnectReason, value); }
    public string LibraryHint => "Library type: " + Source.ElectricalType;
    public string Direction { get => _direction; set => Set(ref _direction, value); }
    public string SignalType { get => _signal; set => Set(ref _signal, value); }
    public string ElectricalDomain { get => _domain; set => Set(ref _domain, value); }
    public string Function { get => _function; set => Set(ref _function, value); }
    /// <summary>
    /// The reason is passed only while IsNoConnect is true; otherwise null goes in, even if reason
    /// text was entered.
    /// </summary>
    public SpecificationElectricalPinChoice Build()
        => new(Number, Direction, SignalType, ElectricalDomain, Function,
            IsNoConnect ? NoConnectReason : null, Voltage.Build(), InputTie.Build());
}
