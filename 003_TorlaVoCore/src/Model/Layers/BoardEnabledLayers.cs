namespace TorlaVo.Core.Model.Layers;

/// <summary>The layers a board enables, as its layer table declares them.</summary>
public static class BoardEnabledLayers
{
    /// <summary>The board's declared copper layers; F.Cu and B.Cu when its layer table names none.</summary>
    public static LayerSet CopperLayers(Board board)
    {
        ArgumentNullException.ThrowIfNull(board);
        var copper = board.LayerDescriptors.Keys.Concat(board.LayerOrder).Where(layer => layer.IsCopperLayer()).Distinct().ToArray();
        return copper.Length == 0 ? LayerSet.ExternalCopperLayers : LayerSet.Of(copper);
    }
}
