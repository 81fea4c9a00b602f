using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification.Transport;

/// <summary>
/// Canonical JSON header of a specification transfer body: who moves which reviewed Git transfer
/// manifest into or out of which hosted project. SpecificationTransferProtocol validates it.
/// </summary>
public sealed record SpecificationTransferHeader(
    string SchemaId,
    string Kind,
    Guid ProjectId,
    string ActorId,
    Guid OperationId,
    string? ExpectedCommit,
    ArtifactHash ReviewedManifestHash,
    SpecificationGitTransferManifest Manifest);

/// <summary>A validated header together with the exact bundle bytes it describes.</summary>
public sealed record SpecificationTransferEnvelope(SpecificationTransferHeader Header, byte[] Bundle)
{
    /// <summary>The manifest and bundle as the Git repository inspects and imports them.</summary>
    public SpecificationGitTransferArchive Archive => new(Header.Manifest, Bundle);
}
