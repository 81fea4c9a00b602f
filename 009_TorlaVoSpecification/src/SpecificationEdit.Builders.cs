/*
 * Gives the edit builders' partial classes the names their other pieces read state by, each
 * forwarding to one field. It also declares the working state of a pin edit: collections for
 * operations, inputs, bindings and files, the target port, the net holding that port, and the pin
 * and net as they change.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;

namespace TorlaVo.Specification;

// The builders' pieces read their state under more than one name; each name below reads the one
// field its declaring piece holds.
public sealed partial class SpecificationEdit
{
    private sealed partial class ElectricalEditBuilder
    {
        /// <summary>
        /// Each init accessor writes the same backing field the getter reads, so setting either
        /// name sets both.
        /// </summary>
        private SpecificationSnapshot Snapshot { get => snapshot; init => snapshot = value; }
        private SpecificationCircuitRecord Record { get => record; init => record = value; }
        private SpecificationElectricalIntent Intent { get => intent; init => intent = value; }
        private SpecificationCircuitAssets Assets { get => assets; init => assets = value; }
        private string ChangeKey { get => changeKey; init => changeKey = value; }
    }

    private sealed partial class IntakeEditBuilder
    {
        private SpecificationSnapshot Snapshot => _snapshot;
        private SpecificationIntakeReview Review => _review;
        /// <summary>
        /// Re-read from the snapshot's registry on each access, listing the ids of active bindings
        /// only.
        /// </summary>
        private IEnumerable<StableDesignId> _intakeInitialKeys => _snapshot.Root.IdentityRegistry.ActiveBindings.Select(binding => binding.Id);
        private IEnumerable<DesignAuthoritativeInputId> _inputKeys => _inputs.Select(input => input.Id);
    }

    private sealed partial class PartReplacementBuilder
    {
        private SpecificationSnapshot Snapshot => _snapshot;
        private SpecificationPartReplacement Plan => _request;
        private SpecificationCircuitAssets Assets => _assets;
        private string EditKey => _editKey;
    }

    // The state a pin edit keeps while SpecificationEdit.PinEdit's steps add its operations; nothing in
    // the tree opens a pin edit on it yet.
    private sealed partial class PinEditBuilder(SpecificationSnapshot snapshot, LogicalPin pin, SpecificationPinChange change, string editKey)
    {
        private readonly List<DesignOperation> operations = [];
        private readonly List<AuthoritativeDesignInput> addedInputs = [];
        private readonly List<IdentityBinding> addedBindings = [];
        private readonly Dictionary<string, byte[]> addedFiles = [];
        /// <summary>
        /// With no port in the change, the pin keeps its current port.
        /// </summary>
        private readonly DesignPortId? desiredPort = change.Port is null ? pin.PortId : change.Port.PortId;
        /// <summary>
        /// The net whose endpoints include that port; SingleOrDefault throws if more than one net
        /// holds it.
        /// </summary>
        private readonly LogicalNet? portNet = (change.Port is null ? pin.PortId : change.Port.PortId) is { } port
            ? snapshot.Root.LogicalDesignGraph.Nets.SingleOrDefault(net => net.EndpointIds.Contains(port.Value)) : null;
        /// <summary>
        /// Starts as the unchanged pin; mutable so later steps can hold its edited form.
        /// </summary>
        private LogicalPin nextPin = pin;
        /// <summary>
        /// The net the pin is currently an endpoint of, or null when it is unconnected.
        /// </summary>
        private DesignNetId? connectedNet = snapshot.Root.LogicalDesignGraph.Nets.SingleOrDefault(net => net.EndpointIds.Contains(pin.Id.Value))?.Id;
    }
}
