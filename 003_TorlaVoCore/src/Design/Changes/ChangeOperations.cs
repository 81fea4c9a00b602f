/*
 * Three typed operations, each tying DesignOperation to one payload record: endpoint connection,
 * no-connect mark, and CAD extension fields. Every constructor has the same shape, adds no
 * validation and forwards all arguments unchanged to the base. Preconditions and extensionData are
 * optional and default to null. The change each one applies is carried entirely by its payload
 * type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Core.Design.Changes;

/// <summary>Connects an endpoint to a net or disconnects it.</summary>
public sealed record SetEndpointConnectionOperation : DesignOperation<SetEndpointConnectionPayload>
{
    /// <summary>
    /// System.Text.Json deserializes through this constructor, so a stored operation's payload is
    /// read as a SetEndpointConnectionPayload.
    /// </summary>
    [JsonConstructor]
    public SetEndpointConnectionOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        SetEndpointConnectionPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Sets or clears a deliberate no-connect on an endpoint.</summary>
public sealed record SetNoConnectOperation : DesignOperation<SetNoConnectPayload>
{
    /// <summary>
    /// The payload's Enabled flag chooses between setting and clearing the mark; this constructor
    /// does not inspect it.
    /// </summary>
    [JsonConstructor]
    public SetNoConnectOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        SetNoConnectPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}

/// <summary>Writes CAD extension fields on design objects.</summary>
public sealed record SetExtensionFieldsOperation : DesignOperation<SetExtensionFieldsPayload>
{
    /// <summary>
    /// The operation's targetIds and the payload's own TargetIds arrive as separate arguments, and
    /// this constructor does not compare them.
    /// </summary>
    [JsonConstructor]
    public SetExtensionFieldsOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        SetExtensionFieldsPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}
