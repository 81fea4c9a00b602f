/*
 * Defines the typed operations a change set can carry, one record per operation kind, each binding
 * DesignOperation<T> to its own payload type. Each record adds nothing but a JSON constructor that
 * hands its nine arguments to the base in the same order. Identity, kind, version, targets,
 * payload schema, executor, payload, preconditions and extension data are therefore all handled by
 * DesignOperation<T>. The generic argument decides which payload record System.Text.Json builds
 * when it reads an operation of a given concrete type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>Creates or replaces a requirement.</summary>
public sealed record UpsertRequirementOperation : DesignOperation<UpsertRequirementPayload>
{
    /// <summary>
    /// Nothing here checks that the payload names exactly one of Creation and StateHash.
    /// UpsertRequirementPayload accepts both or neither; only its TraceEdges list is normalized,
    /// with null becoming an empty list.
    /// </summary>
    [JsonConstructor]
    public UpsertRequirementOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        UpsertRequirementPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Creates or replaces an assumption or open question.</summary>
public sealed record UpsertAssumptionOperation : DesignOperation<UpsertAssumptionPayload>
{
    /// <summary>
    /// UpsertAssumptionPayload calls its expected hash ExpectedRevisionHash, not StateHash as the
    /// requirement payload does, so code that reads both must handle each by its own name.
    /// </summary>
    [JsonConstructor]
    public UpsertAssumptionOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        UpsertAssumptionPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Creates or replaces a net.</summary>
public sealed record UpsertNetOperation : DesignOperation<UpsertNetPayload>
{
    /// <summary>
    /// Building UpsertNetPayload throws for a null net or a blank electrical domain. Deserializing
    /// this operation therefore fails while the payload is built, before this constructor is
    /// reached.
    /// </summary>
    [JsonConstructor]
    public UpsertNetOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        UpsertNetPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Creates or replaces a trace edge.</summary>
public sealed record UpsertTraceEdgeOperation : DesignOperation<UpsertTraceEdgePayload>
{
    /// <summary>
    /// The edge payload can carry a ReplacedEdgeId alongside an ExpectedEdgeHash, and neither is
    /// compared with targetIds here; its Creations list is frozen, with null becoming empty.
    /// </summary>
    [JsonConstructor]
    public UpsertTraceEdgeOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        UpsertTraceEdgePayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Records a design decision.</summary>
public sealed record RecordDecisionOperation : DesignOperation<RecordDecisionPayload>
{
    /// <summary>
    /// RecordDecisionPayload is a positional record with no checks of its own, so its Decision,
    /// Creation and ExpectedHash arrive exactly as deserialized.
    /// </summary>
    [JsonConstructor]
    public RecordDecisionOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        RecordDecisionPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Removes one design object.</summary>
public sealed record RemoveObjectOperation : DesignOperation<RemoveObjectPayload>
{
    /// <summary>
    /// The operationKind and operationVersion strings pass through as given; this record does not
    /// fix them to any particular value.
    /// </summary>
    [JsonConstructor]
    public RemoveObjectOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        RemoveObjectPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Replaces the board setup and regions.</summary>
public sealed record SetBoardSetupOperation : DesignOperation<SetBoardSetupPayload>
{
    /// <summary>
    /// For JSON, constructor parameters bind to members by name without regard to case, so
    /// payloadSchemaId and the rest must keep names that match the base's properties.
    /// </summary>
    [JsonConstructor]
    public SetBoardSetupOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        SetBoardSetupPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Renames a net and sets its domain and kind.</summary>
public sealed record SetNetAttributesOperation : DesignOperation<SetNetAttributesPayload>
{
    /// <summary>
    /// preconditions defaults to null when the JSON omits it, and the base receives that null as
    /// is. Any DesignPrecondition in a supplied list has already passed its own blank-kind check.
    /// </summary>
    [JsonConstructor]
    public SetNetAttributesOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        SetNetAttributesPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Assigns a pin to a port with a function.</summary>
public sealed record AssignPinOperation : DesignOperation<AssignPinPayload>
{
    /// <summary>
    /// extensionData defaults to null and is forwarded untouched; this record reads none of its
    /// entries.
    /// </summary>
    [JsonConstructor]
    public AssignPinOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        AssignPinPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Creates or replaces a module with its interfaces and ports.</summary>
public sealed record UpsertModuleOperation : DesignOperation<UpsertModulePayload>
{
    /// <summary>
    /// Four of the forwarded arguments are strings, so a reordered base call still compiles yet
    /// swaps values. Keep the order operationKind, operationVersion, targetIds, payloadSchemaId,
    /// executorId.
    /// </summary>
    [JsonConstructor]
    public UpsertModuleOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        UpsertModulePayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Creates or replaces a part binding and its pins.</summary>
public sealed record UpsertPartBindingOperation : DesignOperation<UpsertPartBindingPayload>
{
    /// <summary>
    /// This record neither copies nor checks targetIds; it hands the caller's list to the base as
    /// is.
    /// </summary>
    [JsonConstructor]
    public UpsertPartBindingOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        UpsertPartBindingPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Moves a part to another module (catalog v5).</summary>
public sealed record MovePartToModuleOperation : DesignOperation<MovePartToModulePayload>
{
    /// <summary>
    /// Being public, this constructor serves direct construction as well as deserialization, and
    /// both go through the same base constructor.
    /// </summary>
    [JsonConstructor]
    public MovePartToModuleOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        MovePartToModulePayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Changes the settings of a part.</summary>
public sealed record PartSettingsOperation : DesignOperation<PartSettingsPayload>
{
    /// <summary>
    /// The record is sealed and its constructor has no body, so all behaviour for part settings,
    /// including equality, comes from DesignOperation&lt;T&gt; and record semantics.
    /// </summary>
    [JsonConstructor]
    public PartSettingsOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        PartSettingsPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Retires a pin (catalog v4).</summary>
public sealed record RetirePinOperation : DesignOperation<RetirePinPayload>
{
    /// <summary>
    /// The payloadSchemaId string is forwarded as given; this record does not tie it to
    /// RetirePinPayload.
    /// </summary>
    [JsonConstructor]
    public RetirePinOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        RetirePinPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Rebinds a pin to a symbol pin and footprint pad (catalog v3).</summary>
public sealed record SetPinPhysicalBindingOperation : DesignOperation<SetPinPhysicalBindingPayload>
{
    /// <summary>
    /// executorId is forwarded unchanged along with the rest; this record declares no members of
    /// its own beyond the base's.
    /// </summary>
    [JsonConstructor]
    public SetPinPhysicalBindingOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        SetPinPhysicalBindingPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}
