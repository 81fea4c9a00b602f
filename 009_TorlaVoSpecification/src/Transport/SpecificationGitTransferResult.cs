using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification.Transport;

/// <summary>
/// One saved specification version as a receipt reports it: the commit, its first parent, the
/// revision and its hash, and whether saving changed nothing.
/// </summary>
public sealed record SpecificationRemoteCheckpoint(
    string CommitId,
    string? ParentCommitId,
    long Revision,
    DesignRevisionHash RevisionHash,
    bool WasNoOp);

/// <summary>
/// The published result of one transfer import: its operation, the reviewed manifest hash, the
/// draft version it moved to, and the baselines it carried.
/// </summary>
public sealed record SpecificationGitTransferResult(
    Guid OperationId,
    ArtifactHash ManifestHash,
    SpecificationRemoteCheckpoint Checkpoint,
    IReadOnlyList<SpecificationBaselineIdentity> Baselines);
