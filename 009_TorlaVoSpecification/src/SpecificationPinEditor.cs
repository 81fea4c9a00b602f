/*
 * Edits one physical pin of a logical design snapshot. The constructor reads the pin, its part,
 * its net, any no-connect reason, its module's ports and the capability review, and keeps the
 * loaded values for comparison. Every setter goes through Update, which clears any stored save
 * failure, withdraws the review acknowledgement and re-raises notifications for the derived
 * properties. HasChanges compares current values with the loaded ones, and Problem runs input-tie
 * and assignment validation, turning an ArgumentException into its message. Build only succeeds
 * once CanSave holds, and ReportProblem keeps a host save failure in place until the next edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

/// <summary>Structured form for one physical symbol terminal, its signal intent, and net choice.</summary>
public sealed class SpecificationPinEditor : SpecificationViewForm
{
    /// <summary>
    /// Loaded pin id, function (empty when the pin had none), net id and no-connect reason;
    /// HasChanges and Choice compare against it.
    /// </summary>
    private readonly SpecificationPinChange _original;
    private readonly DesignPortId? _originalPort;
    private SpecificationPinPortOption _port;
    private string _function;
    private string _reason;
    private string _direction;
    private string _signalType;
    private string _domain;
    /// <summary>
    /// Descriptor as loaded; Problem applies pending edits onto it, and Choice emits no descriptor
    /// change when every descriptor field still matches it.
    /// </summary>
    private readonly LogicalEndpointDescriptor _originalDescriptor;
    /// <summary>
    /// Host-reported failure; while non-null it replaces the validation result in Problem, so
    /// CanSave stays false.
    /// </summary>
    private string _saveProblem;
    private SpecificationPinDestination _destination;
    /// <summary>
    /// Cleared by every edit, so each changed choice must be acknowledged again before saving.
    /// </summary>
    private bool _reviewed;

    public SpecificationPinEditor(
        SpecificationSnapshot snapshot,
        DesignPinId id)
    {
        Snapshot = snapshot;
        // Single throws if the id matches no pin or more than one.
        var pin = snapshot.Root.LogicalDesignGraph.Pins.Single(pin => pin.Id == id);
        var part = SpecificationElectricalReader.Read(snapshot)
            .SelectMany(receipt => receipt.Parts)
            .Single(part => part.PartId == pin.PartId);
        Title = part.Reference + " · Pin " + pin.SymbolPinKey;
        Electrical = $"{pin.Descriptor.Direction} · {pin.Descriptor.SignalType} · {pin.Descriptor.ElectricalDomain}";
        _originalDescriptor = pin.Descriptor;
        InputTie = new SpecificationPinInputTieEditor(pin.Descriptor.InputTie);
        // Sub-editor edits invalidate the same state as Update: the host failure is cleared, the
        // review is withdrawn and the dependent properties are re-notified.
        InputTie.PropertyChanged += (_, _) => { _saveProblem = null; Reviewed = false; Changed(nameof(Problem)); Changed(nameof(HasChanges)); Changed(nameof(CanSave)); };
        Voltage = new SpecificationPinVoltageEditor(snapshot, pin.Descriptor.OperatingRange,
            SpecificationPinVoltage.Inspect(snapshot).SingleOrDefault(review => review.PinId == id));
        Voltage.PropertyChanged += (_, _) => { _saveProblem = null; Reviewed = false; Changed(nameof(Problem)); Changed(nameof(HasChanges)); Changed(nameof(CanSave)); };
        _direction = pin.Descriptor.Direction;
        _signalType = pin.Descriptor.SignalType;
        _domain = pin.Descriptor.ElectricalDomain;
        var net = snapshot.Root.LogicalDesignGraph.Nets
            .SingleOrDefault(net => net.EndpointIds.Contains(id.Value));
        // A recorded no-connect reason marks the pin as intentionally open.
        var reason = snapshot.Root.LogicalDesignGraph.NoConnects.SingleOrDefault(open => open.EndpointId == id.Value)?.Reason;
        _original = new SpecificationPinChange(id, pin.Function ?? "", net?.Id, reason);
        _function = _original.Function;
        _reason = reason ?? "";
        // The fixed keys "unassigned" and "open" come first. Each net entry uses the net id string
        // as its key and is ordered by name, ordinally.
        Destinations = [
            new("unassigned", "Unresolved — decide later", null),
            new("open", "Intentionally open", null),
            .. snapshot.Root.LogicalDesignGraph.Nets.OrderBy(net => net.Name, StringComparer.Ordinal)
                .Select(net => new SpecificationPinDestination(net.Id.ToString(), net.Name + " · " + net.ElectricalDomain, net.Id))
        ];
        // A no-connect reason wins and selects "open". Otherwise the pin's net id key is used, or
        // "unassigned" when no net contains the pin. For example, a pin on net N with no reason
        // selects N's entry.
        _destination = Destinations.Single(value => value.Key == (reason is null
            ? net?.Id.ToString() ?? "unassigned"
            : "open"));
        // For example, an open pin reads "Intentionally open · " followed by its reason.
        Previous = _destination.Label + (reason == null ? "" : " · " + reason);
        var graph = snapshot.Root.LogicalDesignGraph;
        var owner = graph.Parts.Single(value => value.Id == pin.PartId).ModuleId;
        // Only ports whose interface belongs to the pin's module are offered. Each option carries
        // the net that already contains that port, if any.
        PortChoices = [
            new("none", "No logical port assignment", null, null, ""),
            .. graph.Ports.Where(port => graph.Interfaces.Single(value => value.Id == port.InterfaceId).ModuleId == owner)
                .Select(port => new SpecificationPinPortOption(port.Id.ToString(),
                    graph.Interfaces.Single(value => value.Id == port.InterfaceId).Name + " / " + port.Name,
                    port.Id, graph.Nets.SingleOrDefault(value => value.EndpointIds.Contains(port.Id.Value))?.Id,
                    $"{port.Descriptor.Direction} · {port.Descriptor.SignalType} · {port.Descriptor.ElectricalDomain}"))
                .OrderBy(port => port.Label, StringComparer.Ordinal)
        ];
        _originalPort = pin.PortId;
        // A pin without a port matches the "none" option, whose PortId is null.
        _port = PortChoices.Single(value => value.PortId == pin.PortId);
        var capabilityReview = SpecificationPinCapabilityReview.Inspect(snapshot).SingleOrDefault(review => review.Profile.PartId == pin.PartId);
        CapabilitySummary = capabilityReview?.Status
            ?? "No source-backed device capability table has been reviewed. The function below records intent only.";
        // Functions are offered only when the reviewed profile's device basis still equals the
        // part's current basis; otherwise the list is empty.
        DocumentedFunctions = capabilityReview is not null && capabilityReview.Profile.DeviceBasis == SpecificationPinCapabilities.Basis(snapshot, pin.PartId)
            ? capabilityReview.Profile.Pins.SingleOrDefault(item => item.PinId == id)?.Functions ?? Array.Empty<SpecificationPinFunction>()
            : [];
    }

    /// <summary>Snapshot being edited.</summary>
    public SpecificationSnapshot Snapshot { get; }
    /// <summary>Physical part and terminal.</summary>
    public string Title { get; }
    /// <summary>Current authored electrical descriptor.</summary>
    public string Electrical { get; }
    /// <summary>Current logical assignment wording.</summary>
    public string Previous { get; }
    /// <summary>Structured supply-class and allowed-range guidance.</summary>
    public SpecificationPinVoltageEditor Voltage { get; }
    /// <summary>Held static input level for this terminal.</summary>
    public SpecificationPinInputTieEditor InputTie { get; }
    /// <summary>Source-backed capability profile or an explicit reason none exists.</summary>
    public string CapabilitySummary { get; }
    /// <summary>Reviewed device functions for this exact pin, if a profile exists.</summary>
    public IReadOnlyList<SpecificationPinFunction> DocumentedFunctions { get; }
    /// <summary>True when the function can be selected from reviewed device data.</summary>
    public bool HasDocumentedFunctions => DocumentedFunctions.Count != 0;
    /// <summary>Selected reviewed function; its signal hints are copied into the editable intent fields.</summary>
    public SpecificationPinFunction? DocumentedFunction
    {
        // Matching is by function text, so typing a name equal to a documented function also
        // selects it.
        get => DocumentedFunctions.SingleOrDefault(option => option.Function == Function);
        set
        {
            // Null and values outside the list are ignored. Each copied field goes through Update,
            // so review is withdrawn.
            if (value is not null && DocumentedFunctions.Contains(value))
            {
                Function = value.Function;
                Direction = value.Direction;
                SignalType = value.SignalType;
            }
        }
    }
    /// <summary>Net choices plus the unresolved and intentionally open options.</summary>
    public IReadOnlyList<SpecificationPinDestination> Destinations { get; }
    /// <summary>Logical ports of the pin's module, plus no assignment.</summary>
    public IReadOnlyList<SpecificationPinPortOption> PortChoices { get; }
    /// <summary>Selected logical port relationship.</summary>
    public SpecificationPinPortOption Port
    {
        get => _port;
        set
        {
            Update(ref _port, value);
            // A port already on a net forces the destination to that net, and CanChooseConnection
            // then reports the choice as fixed.
            if (value.NetId is { } net)
                Destination = Destinations.Single(option => option.NetId == net);
            Changed(nameof(CanChooseConnection));
            Changed(nameof(AssignmentSummary));
        }
    }
    /// <summary>False when the selected port already fixes the connected net.</summary>
    public bool CanChooseConnection => Port.NetId is null;

    /// <summary>
    /// The full chain of pin, port and destination is shown only once a port is chosen.
    /// </summary>
    public string AssignmentSummary => Port.PortId is null
        ? "Choose a port from this pin's functional block to connect product intent to the physical terminal."
        : Title + " → " + Port.Label + " → " + Destination.Label + ". Logical port: " + Port.Details +
            ". Review electrical compatibility separately. Removing the assignment keeps both terminals on their current signal.";
    /// <summary>Selected net or non-connection state.</summary>
    public SpecificationPinDestination Destination
    {
        get => _destination;
        set => Update(ref _destination, value);
    }
    /// <summary>Product function intended for this exact terminal.</summary>
    public string Function
    {
        get => _function;
        set => Update(ref _function, value);
    }
    /// <summary>Reason required only for an intentional open non-connection.</summary>
    public string Reason
    {
        get => _reason;
        set => Update(ref _reason, value);
    }
    /// <summary>Selectable terminal directions.</summary>
    public static IReadOnlyList<string> Directions => SpecificationElectricalPinEditor.Directions;
    /// <summary>Selectable signal types.</summary>
    public static IReadOnlyList<string> SignalTypes => SpecificationElectricalPinEditor.SignalTypes;
    /// <summary>How this terminal participates in the signal.</summary>
    public string Direction
    {
        get => _direction;
        set => Update(ref _direction, value);
    }
    /// <summary>Signal type of this terminal.</summary>
    public string SignalType
    {
        get => _signalType;
        set => Update(ref _signalType, value);
    }
    /// <summary>Electrical reference domain.</summary>
    public string Domain
    {
        get => _domain;
        set => Update(ref _domain, value);
    }
    /// <summary>True when the authors intentionally leave the physical terminal open.</summary>
    public bool IsOpen => Destination.Key == "open";
    /// <summary>True when the author deliberately defers the terminal decision.</summary>
    public bool IsUnresolved => Destination.Key == "unassigned";
    /// <summary>Explicit acknowledgement that the changed choices were reviewed.</summary>
    public bool Reviewed { get => _reviewed; set { Set(ref _reviewed, value); Changed(nameof(CanSave)); } }
    /// <summary>True when any physical terminal attribute changes.</summary>
    public bool HasChanges
    {
        get
        {
            // Any difference from the loaded state counts as a change.
            if (InputTie.HasChanges || Voltage.IsChanging || Function != _original.Function)
                return true;
            if (Destination.NetId != _original.NetId)
                return true;
            // The reason is compared only while open, so leftover reason text under another
            // destination is not a change.
            if ((IsOpen ? Reason : null) != _original.NoConnectReason)
                return true;
            if (Direction != _originalDescriptor.Direction ||
                SignalType != _originalDescriptor.SignalType ||
                Domain != _originalDescriptor.ElectricalDomain)
                return true;
            // A null port on both sides means no change.
            return Port.PortId != _originalPort;
        }
    }
    /// <summary>True when the reviewed change can be saved as a complete definition.</summary>
    public bool CanSave => Reviewed && HasChanges && Problem.Length == 0 && !string.IsNullOrWhiteSpace(Function) && (!IsOpen || !string.IsNullOrWhiteSpace(Reason));

    /// <summary>
    /// An empty string means no problem; CanSave checks for a length of zero.
    /// </summary>
    public string Problem
    {
        get
        {
            // A host save failure takes precedence over fresh validation.
            if (_saveProblem is not null)
                return _saveProblem;
            try
            {
                // Pending descriptor edits are applied onto the original descriptor to get the
                // resulting input tie, which is then checked against the kind of the chosen net.
                // An open pin passes its reason, so a held level fails there.
                SpecificationPinInputTie.Validate(
                    new SpecificationPinDescriptorChange(Direction, SignalType, Domain, Voltage.Build(), InputTie.BuildChange()).Apply(_originalDescriptor).InputTie,
                    Snapshot.Root.LogicalDesignGraph.Nets.SingleOrDefault(net => net.Id == Destination.NetId)?.Kind,
                    IsOpen ? Reason : null);
                SpecificationPinAssignment.Validate(Snapshot, _original.PinId, Port.PortId, Destination.NetId, IsOpen ? Reason : null);
                return "";
            }
            catch (ArgumentException error)
            {
                // Only ArgumentException is turned into a message; other exceptions propagate to
                // the caller.
                return error.Message;
            }
        }
    }

    /// <summary>Builds the reviewed change; throws until the choices are complete and reviewed.</summary>
    public SpecificationPinChange Build()
    {
        if (!CanSave)
            throw new InvalidOperationException("Complete and review the changed pin choices before saving.");
        return Choice();
    }

    /// <summary>Preserves a host-level save failure for inspection.</summary>
    public void ReportProblem(string message)
    {
        _saveProblem = message;
        // Setting Reviewed also re-notifies CanSave, so the failed save must be acknowledged
        // again.
        Reviewed = false;
        Changed(nameof(Problem));
    }

    private SpecificationPinChange Choice()
    {
        // The descriptor part is null when direction, signal type, domain, voltage and input tie
        // are all unchanged, and the port part is null when the port is unchanged. The reason is
        // kept only for an open pin.
        return new(_original.PinId, Function, Destination.NetId, IsOpen ? Reason : null,
            Direction == _originalDescriptor.Direction && SignalType == _originalDescriptor.SignalType && Domain == _originalDescriptor.ElectricalDomain && !Voltage.IsChanging && !InputTie.HasChanges ? null
            : new(Direction, SignalType, Domain, Voltage.Build(), InputTie.BuildChange()),
            Port.PortId == _originalPort ? null : new(Port.PortId));
    }

    private void Update<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Assigning an equal value returns early, so it neither withdraws review nor raises
        // notifications.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        // The name is the calling property's name, supplied by CallerMemberName.
        Set(ref field, value, name);
        _saveProblem = null;
        Reviewed = false;
        Changed(nameof(Problem));
        Changed(nameof(IsOpen));
        Changed(nameof(IsUnresolved));
        Changed(nameof(HasChanges));
        Changed(nameof(CanSave));
        Changed(nameof(AssignmentSummary));
        Changed(nameof(DocumentedFunction));
    }
}
