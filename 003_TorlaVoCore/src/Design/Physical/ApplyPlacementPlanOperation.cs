/*
 * Typed design operation whose payload is an ApplyPlacementPlanPayload; every field and behaviour
 * comes from the generic DesignOperation base.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Core.Design.Physical;

/// <summary>Applies an approved placement plan to the physical plan.</summary>
public sealed record ApplyPlacementPlanOperation : DesignOperation<ApplyPlacementPlanPayload>
{
    /// <summary>
    /// Forwards each argument unchanged to the base constructor and adds no checks of its own.
    /// </summary>
    [JsonConstructor]
    public ApplyPlacementPlanOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        ApplyPlacementPlanPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, payload, preconditions, extensionData)
    {
    }
}
