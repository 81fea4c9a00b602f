/*
 * Holds the helpers of a partial builder that records design operations for one pin edit:
 * connecting it to a net, assigning it to a port and setting its no-connect state, plus
 * registering voltage input files. Each recorded operation gets an id derived from the package,
 * the edit key and the number of operations recorded so far. Connect and Assign update the
 * builder's tracked connection and pin after recording, so a later call's preconditions expect the
 * state the earlier call produced. The filter and rewrite members work on nets, parts and
 * no-connect intents from the snapshot.
 */
using System.Linq;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
    private sealed partial class PinEditBuilder
    {
        internal bool ContainsPin(LogicalNet net) => net.EndpointIds.Contains(pin.Id.Value);

        internal bool IsPinNoConnect(LogicalNoConnectIntent intent) => intent.EndpointId == pin.Id.Value;

        internal bool IsChangeNet(LogicalNet net) => net.Id == change.NetId;

        internal bool IsPinPart(LogicalPartBinding part) => part.Id == pin.PartId;

        /// <summary>
        /// Called inside the operation's constructor arguments, before the Add, so the first
        /// operation gets index 0, the next 1, and so on.
        /// </summary>
        internal DesignOperationId NextOperationId() =>
            DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey($"pin-edit/{editKey}/{operations.Count}"));

        internal LogicalNet RewriteNet(LogicalNet net)
        {
            // The pin is removed from every net and appended only to the change net. For example,
            // endpoints [a, pin, b] become [a, b, pin] on the change net and [a, b] on any other
            // net.
            var isChangeNet = change.NetId == net.Id;
            var endpoints = net.EndpointIds.Where(IsNotPin)
                .Concat(isChangeNet ? new[] { pin.Id.Value } : Array.Empty<StableDesignId>());
            // The desired port is added only on the change net, and only when no port net is
            // already known.
            var addedPort = desiredPort is { } port && portNet is null && change.NetId == net.Id
                ? new[] { port.Value }
                : Array.Empty<StableDesignId>();
            return new LogicalNet(
                net.Id,
                net.Name,
                endpoints.Concat(addedPort).ToArray(),
                net.Kind,
                net.ElectricalDomain,
                net.ExtensionData);
        }

        internal bool IsNotPin(StableDesignId id) => id != pin.Id.Value;

        internal LogicalPin ReplacePin(LogicalPin value) => value.Id == pin.Id ? nextPin : value;

        internal ArtifactRef AddVoltageArtifact(byte[] bytes, string kind, string? suffix, string role)
        {
            var contentHash = ArtifactHash.Compute(bytes);
            // The path uses the hash string with its first seven characters dropped. Only a
            // ".json" suffix gets the JSON media type.
            var artifact = new ArtifactRef($"inputs/electrical/{kind}-{contentHash.ToString()[7..]}{suffix}", contentHash,
                suffix == ".json" ? "application/json" : "application/octet-stream", "specification-workbench", "v1");
            // The same bytes under the same kind and suffix give the same path and hash, so a
            // repeat returns the earlier artifact without adding a second input, binding or file.
            var existing = addedInputs.FirstOrDefault(input => input.Artifact.RelativePath == artifact.RelativePath && input.Artifact.ContentHash == artifact.ContentHash);
            if (existing is not null)
                return existing.Artifact;
            // The creation key depends on the edit, the kind and the content, so the derived input
            // id is the same for identical content.
            var creation = new CreationKey($"pin-voltage/{editKey}/{kind}/{contentHash.ToString()[7..]}");
            var scope = IdentityCreationScope.ForPackage(snapshot.Root.PackageId);
            var inputId = DesignAuthoritativeInputId.Derive(snapshot.Root.PackageId, scope, creation);
            addedBindings.Add(IdentityBinding.CreateDerived(inputId.Value, scope, creation));
            addedInputs.Add(new AuthoritativeDesignInput(inputId, role, "independent-input", artifact));
            addedFiles.Add(artifact.RelativePath, bytes);
            return artifact;
        }

        internal void Connect(DesignNetId? target)
        {
            var operation = OperationCatalogV1.GetRequired("SetEndpointConnection");
            // Absent nets are skipped and Distinct collapses repeats. For example, with no current
            // net and a target A, the dependencies are [pin, A].
            var deps = new[] { pin.Id.Value }
                .Concat(connectedNet is { } net ? new[] { net.Value } : Array.Empty<StableDesignId>())
                .Concat(target is { } targetId ? new[] { targetId.Value } : Array.Empty<StableDesignId>()).Distinct().ToArray();
            operations.Add(new SetEndpointConnectionOperation(
                NextOperationId(),
                operation.OperationKind, operation.OperationVersion, deps, operation.PayloadSchemaId, operation.ExecutorId,
                new SetEndpointConnectionPayload(pin.Id.Value, target, connectedNet, null),
                [new DesignPrecondition("endpoint-connection-equals", pin.Id.Value, ExpectedConnection: connectedNet)]));
            // After Connect(A), a following Connect(null) expects A in its precondition.
            connectedNet = target;
        }

        internal void Assign(DesignPortId? target, string function)
        {
            var operation = OperationCatalogV1.GetRequired("AssignPin");
            // Dependencies are the part, the pin, the port currently held in nextPin and the
            // target, with absent ones skipped.
            var deps = new[] { pin.PartId.Value, pin.Id.Value }
                .Concat(nextPin.PortId is { } priorPort ? new[] { priorPort.Value } : Array.Empty<StableDesignId>())
                .Concat(target is { } targetId ? new[] { targetId.Value } : Array.Empty<StableDesignId>()).Distinct().ToArray();
            operations.Add(new AssignPinOperation(
                NextOperationId(),
                operation.OperationKind, operation.OperationVersion, deps, operation.PayloadSchemaId, operation.ExecutorId,
                new AssignPinPayload(pin.PartId, pin.Id, target, function, nextPin.Descriptor.ElectricalDomain,
                    new PinAssignmentExpectation(nextPin.PortId, nextPin.Function, nextPin.Descriptor.ElectricalDomain)),
                [new DesignPrecondition("object-hash-equals", pin.Id.Value, StateHash: new StateHash(CanonicalDesignJson.ComputeHash(nextPin)))]));
            // Symbol and footprint keys come from the original pin, while the descriptor is
            // carried from nextPin.
            nextPin = new LogicalPin(pin.Id, pin.PartId, pin.SymbolPinKey, pin.FootprintPadKey, nextPin.Descriptor,
                target, function, pin.ExtensionData);
        }

        /// <summary>
        /// A non-null reason enables the no-connect and null disables it. No builder state is
        /// updated here, so the caller supplies the prior state that the precondition checks.
        /// </summary>
        internal void NoConnect(DesignNoConnectId id, string? reason, NoConnectExpectation prior, CreationBinding? creation = null)
        {
            var operation = OperationCatalogV1.GetRequired("SetNoConnect");
            operations.Add(new SetNoConnectOperation(
                NextOperationId(),
                operation.OperationKind, operation.OperationVersion, [pin.Id.Value, id.Value], operation.PayloadSchemaId,
                operation.ExecutorId, new SetNoConnectPayload(pin.Id.Value, id, reason is not null, reason, prior, creation),
                [new DesignPrecondition("no-connect-state-equals", pin.Id.Value, ExpectedEnabled: prior.Enabled, ExpectedReason: prior.Reason)]));
        }
    }
}
