/*
 * Turns requested changes to requirements, suggestion replies, interfaces, pin and net mappings,
 * measurements, parts, pins and nets into a further SpecificationEdit step. Most methods begin
 * with SpecificationRuntimePolicy.Require and a fresh Snapshot, check the request against that
 * state, and throw DesignContractException before anything is handed on. They then build either a
 * revised semantic review with before/after fact sets, or a rebuilt LogicalDesignGraph together
 * with catalog operations. Operation ids come from the package id plus a creation key that embeds
 * EditKey() and an index, which keeps the operations within one edit distinct. The result goes to
 * Continue, Resume or ContinueGraph, with the rationale, a canonical form of the request or a
 * fixed label as bytes.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorlaVo.Cad.Component;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Design.Validation;

namespace TorlaVo.Specification;

public sealed partial class SpecificationEdit
{
    /// <summary>
    /// Replaces the statements, and optionally the acceptance methods, of existing requirements.
    /// Each changed requirement gets its next revision and the same status, category, priority and
    /// references, and the original requirement order is kept. An acceptanceMethods entry whose id
    /// is absent from statements is ignored, because the change test and the replacement loop only
    /// visit ids present in statements.
    /// </summary>
    public SpecificationEdit ReviseRequirements(
        IReadOnlyDictionary<StableDesignId, string> statements,
        string rationale,
        Dictionary<StableDesignId, string>? acceptanceMethods = null)
    {
        SpecificationRuntimePolicy.Require(700);
        SpecificationSnapshot current = Snapshot();
        // Each statement and acceptance method must be ASCII on its own. The rationale is later
        // encoded with Encoding.ASCII, and that encoding is not subject to these checks.
        if (statements.Any(pair => !IsAscii(pair.Value)))
            throw new DesignContractException(DesignContractError.Invalid, "A requirement statement is not independently ASCII-normalized.");
        if (acceptanceMethods is not null && acceptanceMethods.Any(pair => !IsAscii(pair.Value)))
            throw new DesignContractException(DesignContractError.Invalid, "An acceptance method is not independently ASCII-normalized.");
        // Only the first unknown id is reported. For example, with {R1, R9} where only R1 exists,
        // the message names R9 and nothing is revised.
        StableDesignId[] missing = statements.Keys.Except(current.Semantic.Requirements.Select(value => value.Id.Value)).ToArray();
        if (missing.Length != 0) throw new DesignContractException(DesignContractError.Invalid, "Requirement " + missing[0] + " does not exist.");
        // A requirement counts as changed when its statement differs, or when the statement is
        // identical but a supplied acceptance method differs. For example, R1 keeps "Hold 5 V" and
        // gets method "test" instead of "analysis": it is changed and is revised.
        Func<DesignRequirement, bool> changed = value => statements.TryGetValue(value.Id.Value, out string? statement) &&
            (value.Statement != statement || acceptanceMethods is not null && acceptanceMethods.TryGetValue(value.Id.Value, out string? method) && value.AcceptanceMethod != method);
        // Do not let an empty patch mint new revisions for unchanged constraints.
        if (!current.Semantic.Requirements.Any(changed))
            throw new DesignContractException(DesignContractError.Invalid, "Requirement revision did not change any statement or acceptance method.");
        // The review is computed from the current semantic state, and the new requirement values
        // reach the edit through the assignment built from replacements.Values.
        DesignSemanticReview review = IndependentReview(current.Semantic);
        Dictionary<DesignRequirementId, DesignRequirement> replacements = [];
        foreach (DesignRequirement value in current.Semantic.Requirements.Where(changed))
        {
            // Falls back to the requirement's existing acceptance method when none is supplied for
            // this id.
            string acceptanceMethod = acceptanceMethods is not null && acceptanceMethods.TryGetValue(value.Id.Value, out string? method) ? method : value.AcceptanceMethod;
            replacements[value.Id] = new DesignRequirement(value.Id, value.Status, value.Revision.Next(), statements[value.Id.Value], acceptanceMethod, value.Category, value.Priority, value.SourceObjectiveId, value.SourceArtifactId, value.ResultRefs, value.ResultSchemaId, value.AssignedValueRefs, value.VerificationRefs, value.ExtensionData);
        }
        DesignRequirement[] requirements = current.Semantic.Requirements.Select(value => replacements.GetValueOrDefault(value.Id, value)).ToArray();
        // Holds two fact sets: the state before the edit with an empty validation report, and the
        // revised requirements checked against the review's validation. Measurements and
        // authoritative inputs stay unchanged in both.
        SpecificationFactSetIndex facts = SpecificationFactSetIndex.Empty
            .Add(SpecificationFactSet.Build(current.Semantic.Requirements, current.Semantic.Measurements, Array.Empty<AuthoritativeDesignInput>(), DesignValidationReport.Empty()))
            .Add(SpecificationFactSet.Build(requirements, current.Semantic.Measurements, Array.Empty<AuthoritativeDesignInput>(), review.Validation));
        // A single value assignment carries every replacement. The rationale bytes become the
        // step's recorded reason.
        return Continue(SpecificationOperation.RequirementRevision, current, Encoding.ASCII.GetBytes(rationale), review, [DesignValueAssignment.For(review, replacements.Values)], facts);
    }

    /// <summary>
    /// Applies the accepted suggestions from a verified intake reply as one feedback mutation.
    /// Rejected and amended choices are only checked in this method, and operations come solely
    /// from the accepted indexes, in the order given.
    /// </summary>
    public SpecificationEdit ApplySuggestions(SpecificationIntakeReply verified, IEnumerable<int> accepted, IEnumerable<SpecificationRejectedSuggestion>? rejectedWithReasons = null,
        IEnumerable<SpecificationReviewedSuggestion>? amended = null)
    {
        // The prompt hash must agree across the reply, the conversation commit and the response,
        // and the response must name this specification's contract id.
        if (verified.PromptHash != verified.Conversation.Commit.PromptHash || verified.Response.ContractId != Specification.ContractId ||
            verified.Response.PromptHash != verified.Conversation.Commit.PromptHash)
            throw new DesignContractException(DesignContractError.Invalid, "Feedback response does not match the independent provider contract.");
        // The reply must have been produced against the same revision hash that the conversation
        // is rooted on. Otherwise the suggestions describe a different design state.
        if (verified.Session.Context.Snapshot.Header.RevisionHash != verified.Conversation.Revision.Root.RevisionHash)
            throw new DesignContractException(DesignContractError.Invalid, "Feedback response is bound to a different design revision.");
        SpecificationIntakeDecisions.Require(verified.Response, accepted, rejectedWithReasons, amended);
        // Only the upper bound is checked here. An index equal to Suggestions.Count is already out
        // of range.
        if (rejectedWithReasons?.Any(choice => choice.Index >= verified.Response.Suggestions.Count) is true)
            throw new DesignContractException(DesignContractError.Invalid, "Rejected feedback is outside the verified reply.");
        // Keys identify each rejected suggestion, so that an amendment cannot bring it back under
        // another index.
        string[] rejectedKeys = rejectedWithReasons?.Select(choice => SpecificationIntakeDecisions.Key(verified.Response.Suggestions[choice.Index])).ToArray() ?? [];
        // An amendment is refused when the suggestion it targets, or that suggestion with the
        // amended text substituted, has the same key (ordinal comparison) as a rejected one.
        // Amended indexes outside the reply are skipped by this check.
        if (amended?.Where(choice => choice.Index < verified.Response.Suggestions.Count).Any(choice => rejectedKeys.Contains(SpecificationIntakeDecisions.Key(verified.Response.Suggestions[choice.Index]), StringComparer.Ordinal) ||
            rejectedKeys.Contains(SpecificationIntakeDecisions.Key(verified.Response.Suggestions[choice.Index] with { Text = choice.Text }), StringComparer.Ordinal)) is true)
            throw new DesignContractException(DesignContractError.Invalid, "A rejected mutation cannot be returned by amendment.");
        SpecificationSnapshot current = Snapshot();
        var edit = this;
        // The same edit key is used for each suggestion's operations and, as ASCII bytes, as the
        // rationale passed to Resume.
        string key = edit.EditKey();
        List<DesignOperation> operations = [];
        foreach (int index in accepted)
        {
            var suggestion = verified.Response.Suggestions[index];
            // Each accepted suggestion is expanded against the snapshot the verified session was
            // built on, not against the current Snapshot().
            operations.AddRange(edit.Operations(suggestion, verified.Session.Context.Snapshot, key));
        }
        // All accepted suggestions are recorded together as one FeedbackMutation step that reuses
        // this edit's review.
        edit = Resume(SpecificationOperation.FeedbackMutation, current, Encoding.ASCII.GetBytes(key), edit.Review, operations);
        return edit;
    }

    /// <summary>
    /// Renames an interface, sets its family and replaces its port list. Ports missing from
    /// change.Ports are dropped from the interface, ports with an id keep that identity, and ports
    /// without one receive a derived id.
    /// </summary>
    public SpecificationEdit ReviseInterface(SpecificationInterfaceChange change, string rationale)
    {
        SpecificationRuntimePolicy.Require(400);
        SpecificationSnapshot snapshot = Snapshot();
        // SingleOrDefault also throws if two interfaces share the id, so duplicate ids never reach
        // the edit.
        LogicalInterface prior = snapshot.Graph.Interfaces.SingleOrDefault(value => value.Id == change.Id)
            ?? throw new DesignContractException(DesignContractError.NotFound, "Interface identity " + change.Id + " does not exist.");
        Dictionary<DesignPortId, LogicalPort> originalPorts = snapshot.Graph.Ports.Where(port => port.InterfaceId == prior.Id).ToDictionary(value => value.Id);
        LogicalModule owner = snapshot.Graph.Modules.SingleOrDefault(value => value.Id == prior.ModuleId) ?? throw new DesignContractException(DesignContractError.Conflict, "Interface owner is absent.");
        // Rejects a port id that does not already belong to this interface, and a name that
        // matches, after trimming and ignoring case, another interface of the same owning module.
        // For example, " spi " collides with "SPI".
        if (change.Ports.Any(port => port.Id is DesignPortId id && !originalPorts.ContainsKey(id)) ||
            snapshot.Graph.Interfaces.Any(value => value.Id != prior.Id && value.ModuleId == owner.Id && string.Equals(value.Name.Trim(), change.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new DesignContractException(DesignContractError.Invalid, "Interface role names and stable identifiers must be unique within the owning module.");
        var edit = this;
        string editKey = edit.EditKey();
        List<DesignOperation> operations = [];
        // The index is the operation count at the time of the call, so it equals the position the
        // new operation takes. The first id uses ".../0".
        DesignOperationId NextOperationId() => DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey($"interface-edit/{editKey}/{operations.Count}"));
        // Only the name change is emitted as an operation. Family and port changes are carried by
        // the rebuilt graph.
        operations.Add(new SetExtensionFieldsOperation(NextOperationId(),
            OperationCatalogV1.GetRequired("SetExtensionFields").OperationKind, OperationCatalogV1.GetRequired("SetExtensionFields").OperationVersion,
            [prior.Id.Value],
            OperationCatalogV1.GetRequired("SetExtensionFields").PayloadSchemaId,
            OperationCatalogV1.GetRequired("SetExtensionFields").ExecutorId,
            new SetExtensionFieldsPayload([prior.Id.Value], [], new CadTargetValue(change.Name))));
        List<LogicalPort> ports = [];
        foreach (SpecificationInterfacePortChange port in change.Ports)
        {
            // Every port binding is re-homed to this interface by overwriting TenancyId, whatever
            // the caller supplied.
            DesignPortBinding binding = port.Binding with { TenancyId = prior.Id };
            // An existing port keeps its id, interface and binding revision, and gets the new
            // name, direction, signal kind, alias and binding. A new port's id is derived from the
            // package, the re-homed binding and its binding revision.
            ports.Add(port.Id is DesignPortId id
                ? originalPorts[id] with { Name = port.Name, Direction = port.Direction, SignalKind = port.SignalKind, FunctionAlias = port.FunctionAlias, Binding = binding }
                : new LogicalPort(DesignPortId.Derive(snapshot.Root.PackageId, binding, port.BindingRevision), prior.Id, binding, port.BindingRevision, port.Name, port.Direction, port.SignalKind, port.FunctionAlias));
        }
        LogicalInterface item = prior with
        {
            Name = change.Name,
            Family = change.Family,
            Ports = ports.ToArray()
        };
        // All other graph collections are carried over unchanged, and only the edited interface is
        // swapped in place.
        LogicalDesignGraph graph = new(snapshot.Graph.Pages, snapshot.Graph.Parts, snapshot.Graph.Pins, snapshot.Graph.Modules,
            snapshot.Graph.Interfaces.Select(value => value.Id == prior.Id ? item : value),
            snapshot.Graph.Mounts, snapshot.Graph.Nets, snapshot.Graph.Connectivity,
            snapshot.Graph.Variants,
            snapshot.Graph.DerivedBindings);
        return edit.ContinueGraph(SpecificationOperation.InterfaceEdit, snapshot, Encoding.ASCII.GetBytes(rationale), graph, operations);
    }

    /// <summary>
    /// Maps pins to ports, or unmaps them, and moves endpoints between nets. It emits one operation
    /// per actual change and applies each change to local copies, so later mappings see the effect
    /// of earlier ones. Pin and net operations share one counter, so their ids are numbered in the
    /// order they are produced.
    /// </summary>
    public SpecificationEdit MapInterface(
        IEnumerable<SpecificationInterfacePinMap> mappings,
        IEnumerable<SpecificationInterfaceNetMap>? netMappings = null)
    {
        SpecificationRuntimePolicy.Require(400);
        SpecificationSnapshot snapshot = Snapshot();
        var edit = this;
        string editKey = edit.EditKey();
        HashSet<DesignPortId> portIds = snapshot.Graph.Ports.Select(value => value.Id).ToHashSet();
        // Working copy of every pin. Assignments update it so the final graph and any repeated
        // mapping of a pin start from the updated state.
        Dictionary<DesignPinId, LogicalPin> pins = snapshot.Graph.Pins.ToDictionary(value => value.Id);
        List<DesignOperation> operations = [];
        DesignOperationId NextOperationId() => DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey($"interface-map/{editKey}/{operations.Count}"));
        // Records one pin reassignment and updates the working copy. It does nothing when both
        // port and function already match, so repeating a mapping adds no operation.
        void AssignPin(DesignPinId id, DesignPortId? port, string function)
        {
            // An unknown pin id throws KeyNotFoundException from this dictionary lookup.
            LogicalPin prior = pins[id];
            if (prior.PortId == port && prior.Function == function) return;
            OperationCatalogEntry entry = OperationCatalogV1.GetRequired("AssignPin");
            // Referenced ids are the part, the pin, and the old and new ports when present,
            // without repeats. For example, remapping from port A to A with a new function lists A
            // once.
            StableDesignId[] referenced = new[] { prior.PartId.Value, id.Value }
                .Concat(prior.PortId is DesignPortId existing ? new[] { existing.Value } : Array.Empty<StableDesignId>())
                .Concat(port is DesignPortId target ? new[] { target.Value } : Array.Empty<StableDesignId>())
                .Distinct().ToArray();
            operations.Add(new AssignPinOperation(NextOperationId(), entry.OperationKind, entry.OperationVersion,
                referenced,
                entry.PayloadSchemaId,
                entry.ExecutorId, new AssignPinPayload(prior.PartId, id, port, function, prior.Descriptor.ElectricalDomain, new PinAssignmentExpectation(prior.PortId, prior.Function, prior.Descriptor.ElectricalDomain)),
                [new DesignPrecondition("object-hash-equals", id.Value, new StateHash(CanonicalDesignJson.ComputeHash(prior)))]));
            pins[id] = new LogicalPin(prior.Id, prior.PartId, prior.SymbolPinKey, prior.FootprintPadKey, prior.Descriptor, port, function, prior.ExtensionData);
        }
        // A pin counts as mapped only when its port is one of the graph's ports.
        Func<LogicalPin, bool> mapped = pin => pin.PortId is DesignPortId id && portIds.Contains(id);
        foreach (SpecificationInterfacePinMap map in mappings)
        {
            // A mapping to a port is skipped when that port is unknown. An unmapping (null port)
            // is skipped unless the pin is currently on a known port. Either way the request is
            // dropped without an error.
            if (map.PortId is DesignPortId target ? !portIds.Contains(target) : !mapped(pins[map.PinId])) continue;
            AssignPin(map.PinId, map.PortId, map.Function);
        }
        // Pins are rebuilt in the graph's original order from the working copy.
        LogicalDesignGraph graph = snapshot.Graph with { Pins = snapshot.Graph.Pins.Select(pin => pins[pin.Id]).ToArray() };
        List<LogicalNet> nets = graph.Nets.ToList();
        // Returns the one net containing the endpoint, or null. SingleOrDefault throws if the
        // endpoint sits in more than one net.
        DesignNetId? Connected(StableDesignId id) => nets.SingleOrDefault(net => net.EndpointIds.Contains(id))?.Id;
        // Moves an endpoint to the desired net, or detaches it when desired is null. The
        // precondition pins the connection the executor must still find.
        void Assign(StableDesignId endpoint, DesignNetId? desired)
        {
            DesignNetId? selected = Connected(endpoint);
            if (selected == desired) return;
            OperationCatalogEntry entry = OperationCatalogV1.GetRequired("SetEndpointConnection");
            StableDesignId[] referenced = new[] { endpoint }
                .Concat(selected is { } value ? new[] { value.Value } : Array.Empty<StableDesignId>())
                .Concat(desired is { } target ? new[] { target.Value } : Array.Empty<StableDesignId>())
                .Distinct().ToArray();
            operations.Add(new SetEndpointConnectionOperation(NextOperationId(),
                entry.OperationKind, entry.OperationVersion, referenced, entry.PayloadSchemaId,
                entry.ExecutorId, new SetEndpointConnectionPayload(endpoint, desired, selected),
                [new DesignPrecondition("endpoint-connection-equals", endpoint, ExpectedConnection: selected)]));
            // The endpoint is removed from every net and appended to the desired one. If the
            // desired id matches no net, the endpoint simply ends up unconnected in the working
            // list.
            nets = nets.Select(net => new LogicalNet(net.Id, net.Name,
                net.EndpointIds.Where(id => id != endpoint).Concat(desired == net.Id ? [endpoint] : Array.Empty<StableDesignId>()).ToArray(),
                net.Kind, net.ElectricalDomain, net.ExtensionData)).ToList();
        }
        // Net mappings run after all pin mappings and are applied in the given order.
        foreach (SpecificationInterfaceNetMap map in netMappings ?? []) Assign(map.EndpointId, map.NetId);
        graph = new LogicalDesignGraph(graph.Pages, graph.Parts, graph.Pins, graph.Modules, graph.Interfaces, graph.Mounts, nets, graph.Connectivity, graph.Variants, graph.DerivedBindings);
        // The fixed label "interface-map" stands in for a caller rationale here.
        return edit.ContinueGraph(SpecificationOperation.InterfaceMap, snapshot, Encoding.ASCII.GetBytes("interface-map"), graph, operations);
    }

    /// <summary>
    /// Registers the sources behind a set of measurements as authoritative inputs and reviews them.
    /// When any measurement's source overlaps the artifacts of the measurement under audit
    /// (previous), it records a review-loop step without value assignments. Otherwise it records
    /// the accepted review and its value assignments.
    /// </summary>
    public SpecificationEdit ReviewMeasurements(IEnumerable<SpecificationMeasurement> measurements, SpecificationMeasurement? previous = null)
    {
        SpecificationRuntimePolicy.Require(250);
        SpecificationSnapshot current = Snapshot();
        // Current inputs are re-listed with their reference revision set to AssetVersion.Implicit.
        // New sources are appended after them.
        List<AuthoritativeDesignInput> inputs = current.Root.CurrentInputs.Select(input => input.ArtifactId).Select(current.Root.Artifact).Select(value => new AuthoritativeDesignInput(value.Id, value.Handler, value.Kind, value.Reference with { Revision = AssetVersion.Implicit })).ToList();
        PackageId packageId = current.Root.PackageId;
        List<IdentityBinding> bindings = [];
        // Adds one source as an independent input unless an input with the same source already
        // exists. That check also deduplicates sources shared between measurements in this call.
        void Add(CreationKey key, ArtifactRef source)
        {
            if (inputs.Any(existing => SpecificationMeasurement.SameSource(existing.Artifact, source))) return;
            IdentityCreationScope scope = IdentityCreationScope.ForPackage(packageId);
            DesignAuthoritativeInputId id = DesignAuthoritativeInputId.Derive(packageId, scope, key);
            // If the derived id is already taken, the key is extended with "/" and the source
            // content hash and the id is derived again. Only one retry is made.
            if (inputs.SingleOrDefault(value => value.Id == id) is not null) { key = new CreationKey(key + "/" + source.ContentHash); id = DesignAuthoritativeInputId.Derive(packageId, scope, key); }
            bindings.Add(IdentityBinding.CreateDerived(id.Value, scope, key));
            inputs.Add(new AuthoritativeDesignInput(id, "provenance", "independent-input", source));
        }
        // True when there is no previous measurement, or when the source matches none of
        // previous's source, rule source and CAD-check source.
        bool IsIndependentOfPrevious(ArtifactRef source) =>
            previous is null || (!SpecificationMeasurement.SameSource(source, previous.Source) && !SpecificationMeasurement.SameSource(source, previous.RuleSource) && (previous.CadCheck is null || !SpecificationMeasurement.SameSource(source, previous.CadCheck.Source)));
        foreach (SpecificationMeasurement item in measurements)
        {
            Add(item.Key, item.Source);
            // A rule source becomes an input only when Independent returns one, keyed as the
            // measurement key's "rule" child. A CAD check's source uses the "cad-check" child.
            if (SpecificationMeasurement.Independent(item.RuleSource) is { } rule) Add(item.Key.Child("rule"), rule);
            if (item.CadCheck is not null) Add(item.Key.Child("cad-check"), item.CadCheck.Source);
        }
        // Do not pin a basis to the artifact it is meant to audit.
        if (measurements.Select(value => value.Source).Any(source => !IsIndependentOfPrevious(source)))
        {
            DesignSemanticReview review = IndependentReview(current.Semantic);
            // The review of the current state must already offer a measurement revision. Otherwise
            // the loop step has nothing to hang on, and InvalidOperationException is thrown.
            if (!review.Opportunities.Any(value => value.Operation == SpecificationOperation.MeasurementRevision))
                throw new InvalidOperationException("Measurement review loop opportunity was not generated.");
            SpecificationFactSetIndex facts = SpecificationFactSetIndex.Empty
                .Add(SpecificationFactSet.Build(current.Semantic.Requirements, current.Semantic.Measurements, Array.Empty<AuthoritativeDesignInput>(), DesignValidationReport.Empty()))
                .Add(SpecificationFactSet.Build(review.Semantic.Requirements, review.Semantic.Measurements, inputs, review.Validation));
            // The loop step keeps the newly registered inputs and bindings but assigns no values.
            return Continue(SpecificationOperation.MeasurementRevision, current, Canonical(measurements), review, Array.Empty<DesignValueAssignment>(), facts, inputs, bindings);
        }
        // An empty measurement sequence passes the independence check and then throws
        // InvalidOperationException at First(). The first measurement's source is passed as the
        // basis of the review.
        DesignSemanticReview accepted = IndependentReview(current.Semantic, measurements, measurements.First().Source);
        // If the review with these measurements still asks for a measurement revision, the
        // measurements did not settle it, and the edit is refused as a conflict.
        if (accepted.Opportunities.Any(value => value.Operation == SpecificationOperation.MeasurementRevision))
            throw new DesignContractException(DesignContractError.Conflict, "Measurement review remains unresolved.");
        DesignValueAssignment[] assignments = DesignValueAssignment.For(accepted);
        SpecificationFactSetIndex acceptedFacts = SpecificationFactSetIndex.Empty
            .Add(SpecificationFactSet.Build(current.Semantic.Requirements, current.Semantic.Measurements, Array.Empty<AuthoritativeDesignInput>(), DesignValidationReport.Empty()))
            .Add(SpecificationFactSet.Build(accepted.Semantic.Requirements, accepted.Semantic.Measurements, inputs, accepted.Validation));
        return Continue(SpecificationOperation.MeasurementRevision, current, Canonical(measurements), accepted, assignments, acceptedFacts, inputs, bindings);
    }

    /// <summary>
    /// Revises a part's configuration, optionally updates the identity data of some of its pins,
    /// and registers a new provenance artifact for the revision. The electrical metadata is rebuilt
    /// from the supplied sources plus the part's explicit identity.
    /// </summary>
    public SpecificationEdit RevisePart(SpecificationPartChange change, IEnumerable<SpecificationPinIdentity> changedPins, IEnumerable<SpecificationElectricalSource> sources, ArtifactRef artifact)
    {
        SpecificationRuntimePolicy.Require(300);
        SpecificationSnapshot current = Snapshot();
        LogicalPartBinding prior = current.Graph.Parts.SingleOrDefault(part => part.Id == change.PartId) ?? throw new DesignContractException(DesignContractError.NotFound, "Part identity " + change.PartId + " does not exist.");
        SpecificationElectricalPartIdentity? previous = current.Semantic.ElectricalPartIdentities.SingleOrDefault(part => part.PartId == prior.Id);
        // Only Binding.ExecutableImplementationRef among the binding's members takes part in the
        // no-change test below, although the whole binding is replaced.
        LogicalPartBinding next = prior with { Identifier = change.Identifier, Name = change.Name, Manufacturer = change.Manufacturer, Description = change.Description, Details = change.Details, Status = change.Status, Binding = change.Binding, ExtensionData = change.ExtensionData };
        if (next.Identifier == prior.Identifier && next.Name == prior.Name && next.Manufacturer == prior.Manufacturer && next.Description == prior.Description && next.Details == prior.Details &&
            next.Status == prior.Status && next.Binding.ExecutableImplementationRef == prior.Binding.ExecutableImplementationRef && next.ExtensionData == prior.ExtensionData)
            throw new DesignContractException(DesignContractError.Invalid, "Part revision did not change explicit configuration.");
        var edit = this;
        string editKey = edit.EditKey();
        OperationCatalogEntry entry = OperationCatalogV1.GetRequired("PartSettings");
        // Status, identifier and implementation changes are flagged by passing the part id, and
        // name, manufacturer, description and details pass their new values. Unchanged fields, and
        // the last payload field, are null.
        PartSettingsPayload payload = new(
            change.Status != prior.Status ? change.PartId : null,
            change.Identifier != prior.Identifier ? change.PartId : null,
            change.Name != prior.Name ? change.Name : null,
            change.Manufacturer != prior.Manufacturer ? change.Manufacturer : null,
            change.Description != prior.Description ? change.Description : null,
            change.Details != prior.Details ? change.Details : null,
            change.Binding.ExecutableImplementationRef != prior.Binding.ExecutableImplementationRef ? change.PartId : null,
            null);
        List<DesignOperation> operations =
        [
            new PartSettingsOperation(DesignOperationId.Derive(current.Root.PackageId, new CreationKey("part-edit/" + editKey + "/0")),
                entry.OperationKind, entry.OperationVersion, [change.PartId], entry.PayloadSchemaId, entry.ExecutorId,
                payload)
        ];
        // The identifier must not match another part's after trimming and ignoring case. This
        // check runs after the operation is built but before anything is handed on.
        if (current.Graph.Parts.Any(part => part.Id != prior.Id && string.Equals(part.Identifier.Trim(), change.Identifier.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new DesignContractException(DesignContractError.Conflict, "Part identifier is already used by another part.");
        // The derived package number uses the identifier held before this edit. For example, a
        // part renamed from "U1" to "U2" gets "U1-PKG".
        SpecificationElectricalPartIdentity nextIdentity = change.ElectricalIdentity with { PartId = change.PartId, DerivedPackageNumber = prior.Identifier + "-PKG" };
        // ToDictionary throws ArgumentException if two entries share a pin id. Entries for pins of
        // other parts are ignored by the loop below.
        var replacements = changedPins.ToDictionary(value => value.PinId);
        Dictionary<DesignPinId, LogicalPin> nextPins = current.Graph.Pins.ToDictionary(pin => pin.Id);
        foreach (LogicalPin partPin in current.Graph.Pins.Where(pin => pin.PartId == prior.Id))
        {
            if (replacements.TryGetValue(partPin.Id, out SpecificationPinIdentity? value))
                nextPins[partPin.Id] = partPin with { SymbolPinKey = value.SymbolPinKey, FootprintPadKey = value.FootprintPadKey, Descriptor = value.Descriptor, ExtensionData = value.ExtensionData };
        }
        LogicalDesignGraph graph = new(current.Graph.Pages,
            current.Graph.Parts.Select(part => part.Id == prior.Id ? next : part), current.Graph.Pins.Select(pin => nextPins[pin.Id]),
            current.Graph.Modules, current.Graph.Interfaces,
            current.Graph.Mounts, current.Graph.Nets, current.Graph.Connectivity, current.Graph.Variants, current.Graph.DerivedBindings);
        // Supplied sources are ordered by the ordinal text of their part id so the metadata order
        // does not depend on input order. The explicit part identity is always appended last, with
        // its own source label.
        DesignPartElectricalMetadata[] metadata = sources.OrderBy(value => value.PartId.Value.ToString("N"), StringComparer.Ordinal).Select(value => new DesignPartElectricalMetadata(value.PartId, value.Mpn, value.DerivedPackageNumber, value.Value, value.DeviceType,
            Math.Round(value.RatedPower.Value, 17, MidpointRounding.ToEven), value.ElectricalType, value.Polarized, value.Symmetric, value.Dimensions, value.MountingType, value.HeightOverBoard, value.Manufacturer, value.SymbolRef, value.FootprintRef,
            new DesignSourceReference(DesignSourceKind.Primary, "part-pin-identity", value.Source.Id, value.Source.Hash)))
            .Append(new DesignPartElectricalMetadata(nextIdentity.PartId, nextIdentity.Mpn, nextIdentity.DerivedPackageNumber, nextIdentity.Value, nextIdentity.DeviceType,
                Math.Round(nextIdentity.RatedPower.Value, 17, MidpointRounding.ToEven), nextIdentity.ElectricalType, nextIdentity.Polarized, nextIdentity.Symmetric, nextIdentity.Dimensions, nextIdentity.MountingType, nextIdentity.HeightOverBoard, nextIdentity.Manufacturer, nextIdentity.SymbolRef, nextIdentity.FootprintRef,
                new DesignSourceReference(DesignSourceKind.Primary, "explicit-part-identity", nextIdentity.Source.Id, nextIdentity.Source.Hash))).ToArray();
        AuthoritativeDesignInput[] previousInputs = current.Root.CurrentInputs.Select(input => input.ArtifactId).Select(current.Root.Artifact).Select(value => new AuthoritativeDesignInput(value.Id, value.Handler, value.Kind, value.Reference with { Revision = AssetVersion.Implicit })).ToArray();
        // The new artifact must not already be an input with the same path and content hash.
        if (previousInputs.Any(input => input.Artifact.RelativePath == artifact.RelativePath && input.Artifact.ContentHash == artifact.ContentHash)) throw new DesignContractException(DesignContractError.Conflict, "Updated provenance input already exists.");
        PackageId packageId = current.Root.PackageId;
        List<IdentityBinding> bindings = [];
        IdentityCreationScope scope = IdentityCreationScope.ForPackage(packageId);
        // The input key hangs off the part's computation identity key with an
        // "electrical-revision/" child tied to this edit key. A collision with an existing input
        // id adds the content hash once, as in ReviewMeasurements.
        CreationKey key = prior.Binding.ComputationIdentityRef.Key.Child("electrical-revision/" + editKey);
        DesignAuthoritativeInputId id = DesignAuthoritativeInputId.Derive(packageId, scope, key);
        if (previousInputs.Select(value => value.Id).Contains(id)) { key = new CreationKey(key + "/" + artifact.ContentHash); id = DesignAuthoritativeInputId.Derive(packageId, scope, key); }
        bindings.Add(IdentityBinding.CreateDerived(id.Value, scope, key));
        AuthoritativeDesignInput[] inputs = [.. previousInputs, new AuthoritativeDesignInput(id, "provenance", "independent-input", artifact)];
        // The review carries the new metadata and graph but keeps the current validation report.
        DesignSemanticReview review = new(current.Semantic.ContractIdentity, current.Semantic.Config, current.Semantic.PinAssignments, metadata, current.Semantic.Values, graph, current.Semantic.Validation);
        // Requirements and measurements are the current ones in all three fact sets, and only the
        // validation report differs.
        SpecificationFactSetIndex facts = SpecificationFactSetIndex.Empty
            .Add(SpecificationFactSet.Build(current.Semantic.Requirements, current.Semantic.Measurements, Array.Empty<AuthoritativeDesignInput>(), DesignValidationReport.Empty()))
            .Add(SpecificationFactSet.Build(current.Semantic.Requirements, current.Semantic.Measurements, [], DesignValidationReport.Empty()))
            .Add(SpecificationFactSet.Build(current.Semantic.Requirements, current.Semantic.Measurements, Array.Empty<AuthoritativeDesignInput>(), review.Validation));
        return Continue(SpecificationOperation.PartRevision, current, Canonical(change), review, Array.Empty<DesignValueAssignment>(), facts, inputs, bindings, operations);
    }

    /// <summary>
    /// Reassigns one pin's port, function and identity, and optionally moves it to another net. A
    /// port is accepted only if some net lists that port as an endpoint.
    /// </summary>
    public SpecificationEdit RevisePin(SpecificationPinChange change)
    {
        SpecificationRuntimePolicy.Require(350);
        SpecificationSnapshot snapshot = Snapshot();
        // Single throws InvalidOperationException, not a DesignContractException, when the part id
        // is unknown.
        LogicalPartBinding part = snapshot.Graph.Parts.Single(value => value.Id == change.PartId);
        LogicalPin pin = snapshot.Graph.Pins.SingleOrDefault(value => value.Id == change.PinId) ?? throw new DesignContractException(DesignContractError.NotFound, "Pin identity " + change.PinId + " does not exist.");
        SpecificationElectricalPartIdentity? previous = snapshot.Semantic.ElectricalPartIdentities.SingleOrDefault(value => value.PartId == pin.PartId);
        SpecificationPinIdentity identity = change.Identity;
        LogicalPin nextPin = pin with { PortId = change.PortId, Function = change.Function, SymbolPinKey = identity.SymbolPinKey, FootprintPadKey = identity.FootprintPadKey, Descriptor = identity.Descriptor, ExtensionData = identity.ExtensionData };
        // The net currently holding the pin. SingleOrDefault throws if the pin is listed in more
        // than one net.
        LogicalNet? existingValue = snapshot.Graph.Nets.SingleOrDefault(item => item.EndpointIds.Contains(pin.Id.Value));
        DesignPortId? desiredPort = change.PortId;
        // At least one target must be given: an explicit net or a port.
        if (change.Net is null && desiredPort is null) throw new DesignContractException(DesignContractError.Invalid, "A new pin must be assigned to an explicit net endpoint or a validated owner-interface port.");
        LogicalNet? portNet = desiredPort is DesignPortId portId ? snapshot.Graph.Nets.SingleOrDefault(net => net.EndpointIds.Contains(portId.Value)) : null;
        if (desiredPort is not null && portNet is null) throw new DesignContractException(DesignContractError.Conflict, "Desired pin port is not attached to one validated net or interface.");
        // The edited pin is removed and appended at the end, so its position in the pin list
        // changes.
        LogicalDesignGraph graph = new(snapshot.Graph.Pages, snapshot.Graph.Parts,
            snapshot.Graph.Pins.Where(item => item.Id != pin.Id).Append(nextPin), snapshot.Graph.Modules, snapshot.Graph.Interfaces,
            snapshot.Graph.Mounts, snapshot.Graph.Nets, snapshot.Graph.Connectivity,
            snapshot.Graph.Variants,
            snapshot.Graph.DerivedBindings);
        var edit = this;
        string editKey = edit.EditKey();
        OperationCatalogEntry entry = OperationCatalogV1.GetRequired("AssignPin");
        DesignOperationId id = DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey("pin-edit/" + editKey + "/0"));
        // References are the part, the pin and its current port, followed by the requested port.
        // The two port ids can repeat when the port is unchanged.
        StableDesignId[] baseReferences = [part.Id.Value, pin.Id.Value, .. pin.PortId is DesignPortId port ? new[] { port.Value } : Array.Empty<StableDesignId>()];
        StableDesignId[] references = [.. baseReferences, .. change.PortId is DesignPortId attached ? new[] { attached.Value } : Array.Empty<StableDesignId>()];
        List<DesignOperation> operations =
        [
            new AssignPinOperation(id, entry.OperationKind, entry.OperationVersion, references,
            entry.PayloadSchemaId, entry.ExecutorId,
            new AssignPinPayload(part.Id, pin.Id, change.PortId, change.Function, identity.Descriptor.ElectricalDomain,
                new PinAssignmentExpectation(pin.PortId, pin.Function, pin.Descriptor.ElectricalDomain)),
            [new DesignPrecondition("object-hash-equals", pin.Id.Value, new StateHash(CanonicalDesignJson.ComputeHash(pin)))])
        ];
        // A net move is emitted only when a net id is given and differs from the pin's current
        // net.
        if (change.Net?.Id is DesignNetId desired && existingValue?.Id != desired)
        {
            SetExtensionFieldsOperation pinNet = new(DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey("pin-net/" + pin.Id + "/" + desired + "/" + editKey)),
                OperationCatalogV1.GetRequired("SetExtensionFields").OperationKind, OperationCatalogV1.GetRequired("SetExtensionFields").OperationVersion,
                [pin.Id.Value, desired.Value, .. pin.PortId is DesignPortId oldPort ? new[] { oldPort.Value } : Array.Empty<StableDesignId>(), .. change.PortId is DesignPortId newPort ? new[] { newPort.Value } : Array.Empty<StableDesignId>()],
                OperationCatalogV1.GetRequired("SetExtensionFields").PayloadSchemaId,
                OperationCatalogV1.GetRequired("SetExtensionFields").ExecutorId,
                new SetExtensionFieldsPayload([pin.Id.Value, desired.Value], [], new CadTargetValue(new ReadOnlyDictionary<string, JsonElement>(new Dictionary<string, JsonElement> { ["net"] = JsonSerializer.SerializeToElement(desired.Value) }))));
            // Inserted at index 0 so the net move precedes the pin assignment in the operation
            // list.
            operations.Insert(0, pinNet);
            // The pin is removed from every net before being added to the desired net. If that net
            // does not exist, the edit is refused.
            List<LogicalNet> nets = graph.Nets.Select(net => net.EndpointIds.Contains(pin.Id.Value) ? new LogicalNet(net.Id, net.Name, net.EndpointIds.Where(item => item != pin.Id.Value).ToArray(), net.Kind, net.ElectricalDomain, net.ExtensionData) : net).ToList();
            LogicalNet? desiredValue = nets.SingleOrDefault(net => net.Id == desired);
            if (desiredValue is not null)
                nets[nets.FindIndex(item => item.Id == desired)] = new LogicalNet(desiredValue.Id, desiredValue.Name, desiredValue.EndpointIds.Concat(new[] { pin.Id.Value }).ToArray(), desiredValue.Kind, desiredValue.ElectricalDomain, desiredValue.ExtensionData);
            else throw new DesignContractException(DesignContractError.Conflict, "Desired net is not validated ownership in private package graph.");
            graph = new LogicalDesignGraph(graph.Pages, graph.Parts, graph.Pins, graph.Modules, graph.Interfaces, graph.Mounts, nets, graph.Connectivity, graph.Variants, graph.DerivedBindings);
        }
        return edit.ContinueGraph(SpecificationOperation.PinRevision, snapshot, Canonical(change), graph, operations);
    }

    /// <summary>
    /// Detaches a pin from its net. A pin listed as a mount endpoint also gets a no-connect intent.
    /// A pin in neither a net nor a mount is returned unchanged as a no-op.
    /// </summary>
    public SpecificationEdit DisconnectPin(DesignPinId pinId)
    {
        SpecificationSnapshot current = Snapshot();
        LogicalPin? pin = current.Graph.Pins.FirstOrDefault(value => value.Id == pinId);
        // Looked up before the pin's existence is checked. SingleOrDefault throws if the pin
        // belongs to more than one net.
        LogicalNet? net = current.Graph.Nets.SingleOrDefault(item => item.EndpointIds.Contains(pinId.Value));
        if (pin is null) throw new DesignContractException(DesignContractError.NotFound, "Pin " + pinId + " does not exist.");
        bool mountPin = current.Graph.Mounts.SelectMany(point => point.EndpointIds).Any(endpoint => endpoint == pinId.Value);
        if (net is null && !mountPin) return this;
        // Predicate decides whether the pin's net blocks disconnecting. Mount pins skip this
        // check.
        if (!mountPin && net is not null && Predicate(net)) throw new DesignContractException(DesignContractError.Conflict, "Public/reference/return references block disconnect.");
        // A second snapshot is compared with the first on the object revision hash of the pin's
        // part. Any difference between the two reads aborts the disconnect.
        SpecificationSnapshot recheck = Snapshot();
        if (recheck.Root.CurrentObjectRevisions.SingleOrDefault(value => value.ObjectId == pin.PartId.Value)?.ObjectRevisionHash != current.Root.CurrentObjectRevisions.SingleOrDefault(value => value.ObjectId == pin.PartId.Value)?.ObjectRevisionHash)
            throw new DesignContractException(DesignContractError.Conflict, "Recent object revision differs before disconnect.");
        var edit = this;
        string editKey = edit.EditKey();
        OperationCatalogEntry entry = OperationCatalogV1.GetRequired("SetEndpointConnection");
        StableDesignId[] baseReferences = [pinId.Value, .. net is null ? Array.Empty<StableDesignId>() : new[] { net.Id.Value }];
        List<DesignOperation> operations =
        [
            new SetEndpointConnectionOperation(DesignOperationId.Derive(current.Root.PackageId, new CreationKey("no-connect/" + editKey + "/0")),
            entry.OperationKind, entry.OperationVersion, baseReferences, entry.PayloadSchemaId, entry.ExecutorId,
            new SetEndpointConnectionPayload(pinId.Value, null, net?.Id))
        ];
        LogicalNet? updatedNet = net is null ? null : new LogicalNet(net.Id, net.Name, net.EndpointIds.Where(endpoint => endpoint != pinId.Value).ToArray(), net.Kind, net.ElectricalDomain, net.ExtensionData);
        IEnumerable<LogicalNet> updatedNets = updatedNet is null ? current.Graph.Nets : current.Graph.Nets.Select(item => item.Id == updatedNet.Id ? updatedNet : item).ToArray();
        // Disconnecting from a no-connect net removes the matching intent. Otherwise a mount pin
        // without any intent gains a new one with false. In every other case the intents are kept.
        IEnumerable<LogicalNoConnectIntent> nextIntents = net is not null && net.Kind == DesignNetKind.NoConnect
                ? current.Graph.NoConnectIntents.Where(intent => intent.EndpointId != pinId.Value || intent.NetId != net.Id)
                : mountPin && !current.Graph.NoConnectIntents.Any(intent => intent.EndpointId == pinId.Value)
                    ? current.Graph.NoConnectIntents.Append(new LogicalNoConnectIntent(pinId.Value, false))
                    : current.Graph.NoConnectIntents;
        // NoConnectIntents is set through the initializer, so it replaces whatever the constructor
        // assigned.
        LogicalDesignGraph graph = new(current.Graph.Pages, current.Graph.Parts, current.Graph.Pins, current.Graph.Modules, current.Graph.Interfaces, current.Graph.Mounts, updatedNets, current.Graph.Connectivity, current.Graph.Variants, current.Graph.DerivedBindings)
        {
            NoConnectIntents = nextIntents.ToArray()
        };
        return edit.ContinueGraph(SpecificationOperation.PinRevision, current, Canonical(pinId), graph, operations);
    }

    /// <summary>
    /// Renames an existing net or adds a new one, setting kind, electrical domain and extension
    /// data. An existing net keeps its endpoints, and a new net starts with none.
    /// </summary>
    public SpecificationEdit ReviseNet(SpecificationNetChange change)
    {
        SpecificationRuntimePolicy.Require(350);
        SpecificationSnapshot snapshot = Snapshot();
        DesignNetId selected = change.Id ?? DesignNetId.Undetermined;
        LogicalNet? prior = snapshot.Graph.Nets.SingleOrDefault(net => net.Id == selected);
        // A net without an explicit id cannot be created. An id that matches no net creates a new
        // net under that id.
        if (prior is null && selected == DesignNetId.Undetermined) throw new DesignContractException(DesignContractError.Invalid, "A new net identity cannot be provisional.");
        // Names are compared exactly here, without the trimming and case folding used for
        // interfaces and parts. When creating, any net with the same name conflicts.
        if (snapshot.Graph.Nets.Any(net => net.Id != prior?.Id && net.Name == change.Name)) throw new DesignContractException(DesignContractError.Conflict, "Net name must be unique in its scoped graph.");
        LogicalNet next = prior is null ? new LogicalNet(selected, change.Name, Array.Empty<StableDesignId>(), change.Kind, change.ElectricalDomain, change.ExtensionData)
            : prior with { Name = change.Name, Kind = change.Kind, ElectricalDomain = change.ElectricalDomain, ExtensionData = change.ExtensionData };
        LogicalDesignGraph graph = new(snapshot.Graph.Pages, snapshot.Graph.Parts, snapshot.Graph.Pins, snapshot.Graph.Modules, snapshot.Graph.Interfaces, snapshot.Graph.Mounts,
            prior is null ? snapshot.Graph.Nets.Append(next) : snapshot.Graph.Nets.Select(net => net.Id == prior.Id ? next : net), snapshot.Graph.Connectivity,
            snapshot.Graph.Variants,
            snapshot.Graph.DerivedBindings);
        var edit = this;
        string editKey = edit.EditKey();
        List<DesignOperation> operations = [];
        DesignOperationId NextOperationId() => DesignOperationId.Derive(snapshot.Root.PackageId, new CreationKey($"net-edit/{editKey}/{operations.Count}"));
        OperationCatalogEntry entry = OperationCatalogV1.GetRequired("SetNetAttributes");
        // Domain and kind are passed as their ToString text. The operation references only the
        // selected net id.
        operations.Add(new SetNetAttributesOperation(NextOperationId(),
            entry.OperationKind, entry.OperationVersion, [selected.Value], entry.PayloadSchemaId, entry.ExecutorId,
            new SetNetAttributesPayload(change.Name, change.ElectricalDomain.ToString(), change.Kind.ToString())));
        return edit.ContinueGraph(SpecificationOperation.NetEdit, snapshot, Canonical(change), graph, operations);
    }
}
