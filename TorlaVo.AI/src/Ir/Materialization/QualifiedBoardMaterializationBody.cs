using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Materialization;

/// <summary>
/// The sealed body of a board-materialization manifest (schema
/// <see cref="QualifiedBoardMaterializationV1.SchemaId"/>): which exact board, revision and logical
/// graph it maps, and one row per logical part, pin and net naming the board objects they became.
/// </summary>
internal sealed record QualifiedBoardMaterializationBody(
    string SchemaId,
    int SchemaVersion,
    PackageId PackageId,
    DesignBoardPlanId BoardPlanId,
    DesignRevisionHash SourceDesignRevisionHash,
    ArtifactHash LogicalGraphHash,
    ArtifactRef SourceBoardArtifact,
    IReadOnlyList<QualifiedBoardMaterializationPart> Parts,
    IReadOnlyList<QualifiedBoardMaterializationPin> Pins,
    IReadOnlyList<QualifiedBoardMaterializationNet> Nets);

/// <summary>A logical part and the footprint (UUID, reference, library id, verified bytes) it became.</summary>
internal sealed record QualifiedBoardMaterializationPart(
    DesignPartId PartId,
    Guid FootprintId,
    string MaterializedReference,
    string MaterializedFootprintLibraryId,
    ArtifactHash VerifiedFootprintContentHash);

/// <summary>A logical pin, its part and net (null when unconnected), its pad key and the pad UUIDs carrying it.</summary>
internal sealed record QualifiedBoardMaterializationPin(
    DesignPinId PinId,
    DesignPartId PartId,
    DesignNetId? NetId,
    string FootprintPadKey,
    IReadOnlyList<Guid> MaterializedPadIds);

/// <summary>A logical net and the board net code and name it became.</summary>
internal sealed record QualifiedBoardMaterializationNet(
    DesignNetId NetId,
    int BoardNetCode,
    string MaterializedNetName);
