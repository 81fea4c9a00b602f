using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Core.Design.Artifacts;

/// <summary>Creates or replaces a domain artifact reference, expecting the prior artifact's content hash.</summary>
public sealed record SetDomainArtifactRefPayload(DomainArtifactRef Reference, CreationBinding? Creation = null, ArtifactHash? ExpectedContentHash = null);
