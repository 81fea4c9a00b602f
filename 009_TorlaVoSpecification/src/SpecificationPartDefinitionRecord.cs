using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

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
