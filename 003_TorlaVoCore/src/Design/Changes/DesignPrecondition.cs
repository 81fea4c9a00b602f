using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Changes;

/// <summary>
/// State a design must be in for an operation to apply. The kind says which members count:
/// "object-absent" (ObjectId), "object-hash-equals" (ObjectId, StateHash), "physical-hash-equals"
/// (StateHash), "endpoint-connection-equals" (ObjectId, ExpectedConnection; null means
/// unconnected), "artifact-hash-equals" (TargetPath, ExpectedHash) and "no-connect-state-equals"
/// (ObjectId, ExpectedEnabled, ExpectedReason).
/// </summary>
public sealed record DesignPrecondition(
    string Kind,
    StableDesignId? ObjectId = null,
    StateHash? StateHash = null,
    DesignNetId? ExpectedConnection = null,
    string? TargetPath = null,
    ArtifactHash? ExpectedHash = null,
    string? ExpectedReason = null,
    bool? ExpectedEnabled = null)
{
    public string Kind { get; init; } = ContractPrimitives.RequireText(Kind, nameof(Kind));
}
