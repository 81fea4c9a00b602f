using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.AI.Specification;

/// <summary>One journal file read back: its command, the hash of its exact bytes and their length.</summary>
public sealed record SpecificationStoredRequest(SpecificationRemoteCommand Command, ArtifactHash FileHash, long Length);

/// <summary>
/// One catalogue entry for a retained request: its storage key and state ("pending", "unresolved"
/// or "completed"), what it holds, or an issue when its file could not be read.
/// </summary>
public sealed record SpecificationRetainedRequest(
    string StorageKey,
    string State,
    SpecificationRemoteTarget? Target,
    string? ActorId,
    Guid? OperationId,
    string? Kind,
    ArtifactHash? FileHash,
    string? Issue);

/// <summary>One keyset page of retained requests; the fingerprint pins the later pages to the same capture.</summary>
public sealed record SpecificationRequestCatalog(
    string Fingerprint,
    IReadOnlyList<SpecificationRetainedRequest> Entries,
    string? NextKey);

/// <summary>Asks for the first page (no key, no fingerprint) or the page after a key of one capture.</summary>
public sealed record SpecificationRequestQuery(
    bool IncludeCompleted = false,
    string? AfterKey = null,
    string? ExpectedFingerprint = null);
