/*
 * Edits a replacement of one logical part by a newly inspected library symbol and footprint. For
 * each new symbol terminal it keeps a choice of an existing pin of the part or a new terminal, a
 * footprint pad, and a net or open decision. The constructor builds the selectable existing pins
 * and nets from the snapshot, and Select installs the inspected selection and creates the pin
 * editors. Every edit, in the editor, a pin editor or a reason row, ends in Invalidate. Invalidate
 * recomputes retired pins and unused pads, clears any reported save problem and resets Reviewed.
 * Build succeeds only after Reviewed is set again and the review in Problem passes.
 */
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

/// <summary>
/// Complete, inspection-gated component substitution. The pin map is
/// explicit for every current terminal and every unused footprint pad.
/// </summary>
public sealed class SpecificationPartReplacementEditor : SpecificationViewForm
{
    private readonly LogicalPartBinding _part;
    /// <summary>
    /// One reason row per existing pin of the part, keyed by the pin id text. Rows whose key no pin
    /// editor uses as its source become RetiredPins.
    /// </summary>
    private readonly IReadOnlyList<SpecificationReplacementReason> _oldPins;
    private string _role;
    private string _policy;
    private string _mpn;
    private string _generic;
    /// <summary>
    /// Message from ReportProblem. It takes precedence over the computed Problem until the next
    /// Invalidate clears it.
    /// </summary>
    private string? _saveProblem;
    private bool _reviewed;
    /// <summary>
    /// Reason rows for the distinct pads of the selected footprint. The list stays empty until
    /// Select runs.
    /// </summary>
    private IReadOnlyList<SpecificationReplacementReason> _pads = [];
    private string _reason = "";
    public SpecificationPartReplacementEditor(SpecificationSnapshot snapshot, DesignPartId id)
    {
        Snapshot = snapshot;
        // Single throws when the id matches no part or more than one.
        _part = snapshot.Root.LogicalDesignGraph.Parts.Single(part => part.Id == id);
        Previous = SpecificationPartDefinitions.Read(snapshot).Single(part => part.Identity.PartId == id);
        _role = _part.Role;
        _policy = _part.BindingPolicy;
        _mpn = _part.ManufacturerPartNumber ?? "";
        _generic = _part.GenericPolicy ?? "";
        var graph = snapshot.Root.LogicalDesignGraph;
        // Entry 0 is the "new" source with no pin, which pin editors fall back to. The rest are
        // the part's pins in ordinal symbol pin key order, each with a details text.
        Sources = Array.AsReadOnly(new[] { new SpecificationReplacementPinSource("new", "New terminal", null, "") }.Concat(graph.Pins.Where(pin => pin.PartId == id).OrderBy(pin => pin.SymbolPinKey, StringComparer.Ordinal).Select(pin =>
        {
            // Connection text is the net name, else the no-connect reason, else "Unassigned".
            // SingleOrDefault throws if the pin is an endpoint of two nets.
            var net = graph.Nets.SingleOrDefault(net => net.EndpointIds.Contains(pin.Id.Value));
            var open = graph.NoConnects.SingleOrDefault(open => open.EndpointId == pin.Id.Value);
            var connection = net?.Name ?? (open is null ? "Unassigned" : "Intentionally open: " + open.Reason);
            return new SpecificationReplacementPinSource(pin.Id.ToString(), "Pin " + pin.SymbolPinKey + " · " + pin.Function, pin, connection + (pin.PortId is DesignPortId portId ? " · Interface " + graph.Ports.Single(port => port.Id == portId).Name : "") + " · " + pin.Descriptor.Direction + " / " + pin.Descriptor.SignalType + " / " + pin.Descriptor.ElectricalDomain + (pin.Descriptor.InputTie is null ? "" : " · " + SpecificationPinInputTie.Label(pin.Descriptor.InputTie)));
        })).ToArray());
        // The first two destinations carry no net id. "unassigned" is index 0, the default for
        // every pin editor. "open" makes Request pass the pin's NoConnectReason.
        Destinations = Array.AsReadOnly(new[] { new SpecificationPinDestination("unassigned", "Decide connection later", null), new SpecificationPinDestination("open", "Intentionally open", null) }.Concat(graph.Nets.OrderBy(net => net.Name, StringComparer.Ordinal).Select(net => new SpecificationPinDestination(net.Id.ToString(), net.Name, net.Id))).ToArray());
        // Invalidate is the change callback, so editing a retirement reason revalidates and clears
        // Reviewed.
        _oldPins = [.. Sources.Where(source => source.Pin is not null).Select(source => new SpecificationReplacementReason(source.Key, source.Label, source.Details, Invalidate))];
    }
    public SpecificationSnapshot Snapshot { get; }
    public SpecificationPartDefinition Previous { get; }
    /// <summary>Existing logical part reference (e.g. R14).</summary>
    public string Reference => Previous.Identity.Reference;
    public SpecificationConnectionPart? Selection { get; private set; }
    public IReadOnlyList<SpecificationReplacementPinSource> Sources { get; }
    public IReadOnlyList<SpecificationPinDestination> Destinations { get; }
    public IReadOnlyList<SpecificationReplacementPinEditor> Pins { get; private set; } = [];
    public IReadOnlyList<SpecificationReplacementReason> RetiredPins { get; private set; } = [];
    public IReadOnlyList<SpecificationReplacementReason> UnusedPads { get; private set; } = [];
    public string Summary => Pins.Count(pin => !pin.IsNew) + " retained · " + Pins.Count(pin => pin.IsNew) + " new · " + RetiredPins.Count + " retired";
    public string Role { get => _role; set => Update(ref _role, value); }
    public string BindingPolicy { get => _policy; set => Update(ref _policy, value); }
    public string ManufacturerPartNumber { get => _mpn; set => Update(ref _mpn, value); }
    public string GenericPolicy { get => _generic; set => Update(ref _generic, value); }
    public string Reason { get => _reason; set => Update(ref _reason, value); }
    public bool IsExact => BindingPolicy == "exact";
    public bool IsGeneric => BindingPolicy == "generic";
    public bool Reviewed { get => _reviewed; set { Set(ref _reviewed, value); Changed(nameof(CanSave)); } }
    public bool CanSave => Reviewed && Problem is null;
    public string? Problem
    {
        get
        {
            if (_saveProblem is not null)
            {
                return _saveProblem;
            }
            // Problem is recomputed on every read by running the full review on the current
            // request.
            if (Selection is null)
            {
                return "Choose and inspect a replacement symbol and footprint.";
            }
            try
            {
                SpecificationPartReplacementReview.InspectIntent(Snapshot, Request(), Previous.Identity);
                return null;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or InvalidDataException)
            {
                return exception.Message;
            }
        }
    }
    public void Select(SpecificationConnectionPart selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // Rejects a selection for another reference, one lacking value, symbol, footprint or known
        // file hashes, or one with blank or null entries. Pin or pad lists above 512 items are
        // also rejected.
        if (selection.Reference != Reference || selection.Value is null || string.IsNullOrWhiteSpace(selection.Symbol) || string.IsNullOrWhiteSpace(selection.Footprint) || !selection.SymbolFileHash.IsKnown || !selection.FootprintFileHash.IsKnown || selection.Pins is null || selection.Pads is null || selection.Pins.Count > 512 || selection.Pads.Count > 512 || selection.Pins.Any(pin => pin is null || string.IsNullOrWhiteSpace(pin.Number)) || selection.Pads.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("Inspect one complete library selection for this component.", nameof(selection));
        }
        // Stores new collections and removes duplicate pad keys ordinally, so pads ["1","2","1"]
        // become ["1","2"].
        Selection = selection with { Pins = [.. selection.Pins], Pads = [.. selection.Pads.Distinct(StringComparer.Ordinal)] };
        // DistinctBy keeps the first pin per number. Ordinal ordering puts "10" before "2".
        Pins = [.. Selection.Pins.DistinctBy(pin => pin.Number).OrderBy(pin => pin.Number, StringComparer.Ordinal).Select(pin => new SpecificationReplacementPinEditor(pin, Sources, Selection.Pads, Destinations, Invalidate))];
        _pads = [.. Selection.Pads.Select(pad => new SpecificationReplacementReason(pad, "Pad " + pad, "No symbol terminal mapped", Invalidate))];
        // Retirement reasons belong to the previous pin map, so they are cleared for the new one.
        foreach (var old in _oldPins) { old.Reason = ""; }
        Changed(nameof(Selection));
        Changed(nameof(Pins));
        // Runs after Pins is replaced, so retired pins and unused pads reflect the new editors.
        Invalidate();
    }
    public SpecificationPartReplacement Build()
    {
        if (!CanSave)
        {
            throw new InvalidOperationException("Complete and review the replacement pin map before saving. " + Problem);
        }
        // Returns the request produced by the review rather than Request() itself.
        return SpecificationPartReplacementReview.InspectIntent(Snapshot, Request(), Previous.Identity).Request;
    }
    public void ReportProblem(string message)
    {
        // The message survives until the next edit calls Invalidate. Setting Reviewed to false
        // also raises the CanSave change.
        _saveProblem = message;
        Reviewed = false;
        Changed(nameof(Problem));
    }
    /// <summary>
    /// Manufacturer part number is sent only for exact binding and generic policy only for generic
    /// binding. New pins become added pins with a descriptor and destination net. Retired rows
    /// resolve their pin id through Sources by key.
    /// </summary>
    private SpecificationPartReplacement Request() => new(
        new SpecificationPartChange(_part.Id, Role, BindingPolicy, IsExact ? ManufacturerPartNumber : null, IsGeneric ? GenericPolicy : null), Selection!,
        [.. Pins.Where(pin => !pin.IsNew).Select(pin => new SpecificationRetainedPinMapping(pin.Source.Pin!.Id, pin.Number, pin.Pad))],
        [.. Pins.Where(pin => pin.IsNew).Select(pin => new SpecificationAddedPartPin(pin.Number, pin.Pad, pin.Function, new LogicalEndpointDescriptor(pin.Direction, pin.SignalType, pin.ElectricalDomain, null, null, null, pin.InputTie.Build()), pin.Destination.NetId, pin.Destination.Key == "open" ? pin.NoConnectReason : null))],
        [.. RetiredPins.Select(pin => new SpecificationRetiredPartPin(Sources.Single(source => source.Key == pin.Key).Pin!.Id, pin.Reason))],
        [.. UnusedPads.Select(pad => new SpecificationUnusedPartPad(pad.Key, pad.Reason))],
        Reason);
    private void Invalidate()
    {
        // Example: the part had pins A and B, and both new terminals chose A as source, so B is
        // retired.
        RetiredPins = [.. _oldPins.Where(old => !Pins.Any(pin => pin.Source.Key == old.Key))];
        // A pin editor whose pad is "" consumes no pad, so that pad stays in UnusedPads.
        UnusedPads = [.. _pads.Where(pad => !Pins.Any(pin => pin.Pad == pad.Key))];
        _saveProblem = null;
        // Any change withdraws the review, so Build needs a fresh confirmation.
        Reviewed = false;
        Changed(nameof(Problem));
        Changed(nameof(RetiredPins));
        Changed(nameof(UnusedPads));
        Changed(nameof(Summary));
        Changed(nameof(CanSave));
    }
    private void Update<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // Assigning an equal value does nothing, so it neither resets Reviewed nor raises events.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        Set(ref field, value, name);
        // Both flags are raised for every property because the changed one may be BindingPolicy.
        Changed(nameof(IsExact));
        Changed(nameof(IsGeneric));
        Invalidate();
    }
}
/// <summary>
/// Editable reason row for a retired pin or an unused pad. Every reason change reports to the
/// owner's callback.
/// </summary>
public sealed class SpecificationReplacementReason : SpecificationViewForm
{
    private Action changed;
    private string _reason;
    public SpecificationReplacementReason(string key, string label, string details, Action changed) { this.changed = changed; _reason = ""; Key = key; Label = label; Details = details; }
    public string Key { get; }
    public string Label { get; }
    public string Details { get; }
    /// <summary>
    /// The callback is the editor's Invalidate, so typing a reason also clears Reviewed and reruns
    /// the review.
    /// </summary>
    public string Reason { get => _reason; set { if (_reason == value) { return; } Set(ref _reason, value); changed(); } }
}
/// <summary>
/// Maps one new symbol terminal to a source, pad, descriptor and destination. Every change is
/// reported to the owning editor through the callback.
/// </summary>
public sealed class SpecificationReplacementPinEditor : SpecificationViewForm
{
    private readonly Action _changed;
    private SpecificationReplacementPinSource _source;
    private SpecificationPinDestination _destination;
    private string _pad;
    private string _function;
    private string _direction;
    private string _signal;
    private string _domain;
    private string _reason;
    public SpecificationReplacementPinEditor(SpecificationConnectionPin pin, IReadOnlyList<SpecificationReplacementPinSource> sources, IReadOnlyList<string> pads, IReadOnlyList<SpecificationPinDestination> destinations, Action changed)
    {
        Terminal = pin; Sources = sources; Pads = pads; Destinations = destinations; _changed = changed;
        // Defaults to the existing pin whose symbol pin key equals the terminal number, else the
        // "new" source. Two pins sharing that key make SingleOrDefault throw.
        _source = sources.SingleOrDefault(source => source.Pin?.SymbolPinKey == pin.Number) ?? sources[0];
        // Defaults to the existing pin's pad key, or the terminal number for a new source, when
        // the footprint has that pad. Otherwise it is "". Example: new terminal "3" with pad "3"
        // present gives pad "3".
        _pad = pads.Contains(_source.Pin?.FootprintPadKey ?? pin.Number, StringComparer.Ordinal) ? _source.Pin?.FootprintPadKey ?? pin.Number : "";
        _function = pin.Name; _direction = ""; _signal = ""; _domain = ""; _destination = destinations[0]; _reason = "";
        // Tie editor starts empty, and its property changes also trigger revalidation.
        InputTie = new SpecificationPinInputTieEditor(null);
        InputTie.PropertyChanged += (_, _) => _changed();
    }
    public SpecificationPinInputTieEditor InputTie { get; }
    public SpecificationConnectionPin Terminal { get; }
    public string Number => Terminal.Number;
    public string Label => Number + " · " + Terminal.Name;
    public IReadOnlyList<SpecificationReplacementPinSource> Sources { get; }
    public IReadOnlyList<string> Pads { get; }
    public IReadOnlyList<SpecificationPinDestination> Destinations { get; }
    /// <summary>
    /// Null assignments are ignored, so Source and IsNew always have a value.
    /// </summary>
    public SpecificationReplacementPinSource Source { get => _source; set { if (value is not null) { Update(ref _source, value); } } }
    public bool IsNew => Source.Pin is null;
    public string ExistingDetails => Source.Details;
    public string Pad { get => _pad; set => Update(ref _pad, value); }
    public string Function { get => _function; set => Update(ref _function, value); }
    public string Direction { get => _direction; set => Update(ref _direction, value); }
    public string SignalType { get => _signal; set => Update(ref _signal, value); }
    public string ElectricalDomain { get => _domain; set => Update(ref _domain, value); }
    public SpecificationPinDestination Destination { get => _destination; set { if (value is not null) { Update(ref _destination, value); } } }
    public bool IsOpen => Destination.Key == "open";
    public string NoConnectReason { get => _reason; set => Update(ref _reason, value); }
    /// <summary>
    /// Dependent flags are raised on every change because Source and Destination drive IsNew,
    /// IsOpen and ExistingDetails.
    /// </summary>
    private void Update<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }
        Set(ref field, value, name);
        Changed(nameof(IsNew));
        Changed(nameof(IsOpen));
        Changed(nameof(ExistingDetails));
        _changed();
    }
}
