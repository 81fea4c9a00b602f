using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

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
    ArtifactRef? Artifact);

/// <summary>
/// A retained component replacement: the revision it produced and the one it was based on, the
/// definition it replaced, the part binding before and after, the reviewed request and the
/// resulting pin map.
/// </summary>
public sealed record SpecificationPartDefinitionRecord(
    string SchemaId,
    long Revision,
    DesignRevisionHash BaseRevision,
    ArtifactHash PreviousDefinitionHash,
    LogicalPartBinding Before,
    LogicalPartBinding After,
    SpecificationPartReplacement Request,
    IReadOnlyList<SpecificationDefinitionPin> Pins);
