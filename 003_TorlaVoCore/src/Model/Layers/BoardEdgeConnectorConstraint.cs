namespace TorlaVo.Core.Model.Layers;

/// <summary>
/// Board-manufacturer constraint for a board-edge connector.
/// </summary>
public enum BoardEdgeConnectorConstraint
{
    /// <summary>
    /// None is zero, so a default means no edge-connector constraint applies.
    /// </summary>
    None,
    InUse,
    Bevelled
}
