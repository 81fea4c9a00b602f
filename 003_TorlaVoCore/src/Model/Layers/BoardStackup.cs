namespace TorlaVo.Core.Model.Layers;

/// <summary>
/// The board's physical stackup from the setup section: its rows and board-wide settings.
/// </summary>
public sealed class BoardStackup
{
    public List<StackupLayer> Layers { get; } = [];
    /// <summary>Total board thickness in nm; null when the board records none.</summary>
    public long? BoardThickness { get; set; } = 1_600_000;
    public string? FinishType { get; set; }
    public bool? HasDielectricConstraints { get; set; }
    public bool HasDielectricLayers { get; set; }
    public BoardEdgeConnectorConstraint? EdgeConnectorConstraint { get; set; }
    public bool? EdgePlating { get; set; }
}
