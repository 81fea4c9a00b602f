using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Constraints;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>One logical pin of a support participant and the pad role it plays (supply, return,
/// oscillator leg).</summary>
internal sealed record SupportClusterLogicalPinRole(DesignPinId PinId, string Role);

/// <summary>One logical part of an explicit support relationship, its role in the cluster and
/// the pins that take part.</summary>
internal sealed record SupportClusterLogicalParticipant(
    DesignPartId PartId,
    string Role,
    IReadOnlyList<SupportClusterLogicalPinRole> Pins);

/// <summary>
/// An explicit support relationship as authored against the logical graph: the source constraint,
/// the cluster kind, the owner (anchor) part, the board side, the participants with their pins,
/// and the return net (and rail, when named). Never inferred from topology or references.
/// </summary>
internal sealed record SupportClusterLogicalRelationship(
    DesignConstraintId ConstraintId,
    string Kind,
    DesignPartId AnchorPartId,
    string Side,
    IReadOnlyList<SupportClusterLogicalParticipant> Participants,
    DesignNetId ReturnNetId,
    DesignRailId? ReturnRailId);

/// <summary>A logical part as materialized on the board: reference, footprint library id and the
/// verified footprint content hash.</summary>
internal sealed record SupportClusterPartMaterialization(
    DesignPartId PartId,
    string MaterializedReference,
    string MaterializedFootprintLibraryId,
    ArtifactHash VerifiedFootprintContentHash);

/// <summary>A logical pin as materialized: the footprint pad key it became.</summary>
internal sealed record SupportClusterPinMaterialization(DesignPinId PinId, string FootprintPadKey);

/// <summary>A logical net as materialized: the board net code and name it became.</summary>
internal sealed record SupportClusterNetMaterialization(
    DesignNetId NetId,
    int BoardNetCode,
    string MaterializedNetName);

/// <summary>The part, pin and net tables that map the logical graph onto the materialized board.</summary>
internal sealed record SupportClusterMaterializationCrosswalk(
    IReadOnlyList<SupportClusterPartMaterialization> Parts,
    IReadOnlyList<SupportClusterPinMaterialization> Pins,
    IReadOnlyList<SupportClusterNetMaterialization> Nets);

/// <summary>What the support-cluster constraint compiler reads: the logical graph, the constraint
/// set, the materialized board, the explicit relationships and the materialization crosswalk.</summary>
internal sealed record SupportClusterConstraintCompilerInput(
    LogicalDesignGraph LogicalGraph,
    ConstraintSet Constraints,
    Board MaterializedBoard,
    IReadOnlyList<SupportClusterLogicalRelationship> Relationships,
    SupportClusterMaterializationCrosswalk Crosswalk);
