using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification;

namespace TorlaVo.Git.Specification;

/// <summary>
/// The published result of one transfer import: its operation, the reviewed manifest hash, the
/// draft checkpoint it moved to, and the baselines it carried.
/// </summary>
public sealed record SpecificationGitTransferResult(
    Guid OperationId,
    ArtifactHash ManifestHash,
    SpecificationCheckpoint Checkpoint,
    IReadOnlyList<SpecificationBaselineIdentity> Baselines);
