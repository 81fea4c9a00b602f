namespace TorlaVo.AI.Ir.Intent.Board;

/// <summary>
/// A board layout intent after reconciliation against the design: every block in its region order,
/// the connector edges kept, the region assignments kept, the separation hints kept, and a note
/// for each repair made.
/// </summary>
public sealed record ReconciledBoardIntent(
    IReadOnlyList<string> BlockOrder,
    IReadOnlyList<ConnectorEdgeAssignment> ConnectorEdges,
    IReadOnlyList<BoardRegionAssignment> Regions,
    IReadOnlyList<BlockSeparationHint> SeparationHints,
    IReadOnlyList<string> Repairs)
{
    public static ReconciledBoardIntent Empty { get; } = new([], [], [], [], []);

    /// <summary>True when the intent orders, places and separates nothing.</summary>
    public bool IsEmpty => BlockOrder.Count == 0 && ConnectorEdges.Count == 0 && Regions.Count == 0 && SeparationHints.Count == 0;
}
