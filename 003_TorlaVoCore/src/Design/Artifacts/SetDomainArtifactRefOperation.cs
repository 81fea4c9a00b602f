/*
 * Typed operation whose payload creates or replaces a domain artifact reference. The constructor
 * adds no checks of its own and passes every argument, in order, to the generic DesignOperation
 * base.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Core.Design.Artifacts;

/// <summary>Creates or replaces a domain artifact reference.</summary>
public sealed record SetDomainArtifactRefOperation : DesignOperation<SetDomainArtifactRefPayload>
{
    /// <summary>
    /// System.Text.Json binds this constructor's parameters to the serialized member names.
    /// </summary>
    [JsonConstructor]
    public SetDomainArtifactRefOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        SetDomainArtifactRefPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}
