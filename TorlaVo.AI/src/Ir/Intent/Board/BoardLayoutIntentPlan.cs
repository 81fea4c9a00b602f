using System.Text.Json.Serialization;

namespace TorlaVo.AI.Ir.Intent.Board;

/// <summary>
/// The board floorplan intent as the model writes it (JSON, PascalCase, the contract the prompt
/// builder states): connectors pinned to edges, blocks in a coarse region grid, and pairwise
/// separation wishes. Omitted collections bind as null; <see cref="BoardIntentReconciler"/>
/// repairs and clamps everything before use.
/// </summary>
public sealed record BoardLayoutIntentPlan
{
    public IReadOnlyList<ConnectorEdgeAssignment> ConnectorEdges { get; init; } = [];
    public IReadOnlyList<BoardRegionAssignment> Regions { get; init; } = [];
    public IReadOnlyList<BlockSeparationHint> SeparationHints { get; init; } = [];
}

/// <summary>A connector pinned to a board edge; connectors sharing an edge are ordered by rank.</summary>
public sealed record ConnectorEdgeAssignment(
    string RefDes,
    [property: JsonConverter(typeof(JsonStringEnumConverter<BoardEdge>))] BoardEdge Edge,
    int RankAlongEdge);

/// <summary>A block in a zero-based cell of the (at most 3x3) region grid; row 0 is the top band.</summary>
public sealed record BoardRegionAssignment(string BlockId, int GridRow, int GridCol);

/// <summary>A pairwise placement wish between two blocks; the order of the ids carries no meaning.</summary>
public sealed record BlockSeparationHint(
    string BlockIdA,
    string BlockIdB,
    [property: JsonConverter(typeof(JsonStringEnumConverter<BlockSeparationKind>))] BlockSeparationKind Kind);

/// <summary>What a board intent author returned: the plan (null when no attempt gave one) and a
/// line per attempt.</summary>
public sealed record BoardIntentAuthorResult(BoardLayoutIntentPlan? Plan, IReadOnlyList<string> Attempts);

/// <summary>The deterministic floorplan the model starts from: its outline area, total ratsnest
/// length, and its own region grid.</summary>
public sealed record BoardIntentBaselineReference(double AreaMm2, double MstMm, IReadOnlyList<BoardRegionAssignment> Regions);

/// <summary>A net joining several blocks, weighted by its signal pin count, with the blocks it joins.</summary>
public sealed record NetWeight(string Net, int Weight, IReadOnlyList<string> BlockIds);

/// <summary>Two blocks the floorplan should keep adjacent (a crystal and its driver, a decoupling
/// capacitor and its owner).</summary>
public sealed record BlockAdjacencyPair(string BlockId, string PartnerBlockId);

/// <summary>The wall of a centerpiece block that another block should sit against.</summary>
public sealed record CenterpiecePreference(string CenterpieceBlockId, string BlockId, BoardEdge Wall);
