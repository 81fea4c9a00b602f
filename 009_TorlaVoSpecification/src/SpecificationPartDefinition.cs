using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>
/// The current definition of one accepted component: its board identity, the reviewed selection it
/// was defined from, its symbol and footprint artifacts, the hash identifying this definition, and
/// the replacement record that produced it (null for the originally accepted definition).
/// </summary>
public sealed record SpecificationPartDefinition(
    SpecificationElectricalPartIdentity Identity,
    SpecificationConnectionPart Selection,
    ArtifactRef SymbolArtifact,
    ArtifactRef FootprintArtifact,
    ArtifactHash DefinitionHash,
    ArtifactRef? Artifact)
{
    /// <summary>The part the definition belongs to.</summary>
    public DesignPartId PartId => Identity.PartId;
}
