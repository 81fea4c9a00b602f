using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification.Transport;

/// <summary>An exact Git bundle and the manifest that describes its complete object graph.</summary>
public sealed record SpecificationGitTransferArchive(SpecificationGitTransferManifest Manifest, byte[] Bundle);

/// <summary>
/// Describes a transferred Git bundle: the draft commit, the bundle's hash and size, and the sorted
/// refs, commits and files it carries. Its canonical hash is what a reviewer approves.
/// </summary>
public sealed record SpecificationGitTransferManifest(
    string SchemaId,
    string WorkflowId,
    string DraftCommit,
    ArtifactHash BundleHash,
    long BundleBytes,
    int ObjectCount,
    long FileBytes,
    IReadOnlyList<SpecificationGitTransferRef> References,
    IReadOnlyList<string> Commits,
    IReadOnlyList<SpecificationGitTransferFile> Files);

/// <summary>One transferred ref and the object it points at.</summary>
public sealed record SpecificationGitTransferRef(string Name, string ObjectId);

/// <summary>One file blob reachable from the transferred commits.</summary>
public sealed record SpecificationGitTransferFile(string Path, string ObjectId, int Mode, long Bytes);
