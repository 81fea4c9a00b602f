using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification;
using TorlaVo.Specification.Transport;

namespace TorlaVo.AI.Specification;

/// <summary>What a transfer review was prepared against: the target, the local draft and its expected tip and tree.</summary>
public sealed record SpecificationTransferContext(
    string Schema,
    SpecificationRemoteTarget Target,
    string LocalDirectory,
    Guid OperationId,
    string Direction,
    string? ExpectedLocalTip,
    string? ExpectedLocalTree,
    ArtifactHash HeaderHash,
    SpecificationBaselineIdentity? SelectedBaseline);

/// <summary>One staged transfer as the user reviews it, read back from the journal.</summary>
public sealed record SpecificationTransferReview(
    SpecificationTransferContext Context,
    SpecificationGitTransferManifest Manifest,
    ArtifactHash ReviewHash,
    bool Accepted,
    string ActorId,
    string? ExpectedCommit);

/// <summary>The published result of one accepted transfer and where its journal entry was archived.</summary>
public sealed record SpecificationSynchronizationResult(
    SpecificationGitTransferResult Result,
    string ArchivePath,
    string Direction,
    SpecificationBaselineIdentity? SelectedBaseline);
