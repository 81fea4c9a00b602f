using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Model.Padstack;

/// <summary>
/// The layer-by-layer build of a pad or via: copper shape per layer, drill, mask and paste
/// margins, and the set of layers it occupies.
/// </summary>
public sealed class PadstackDefinition
{
    public PadstackMode Mode { get; set; }
    public LayerSet Layers { get; set; }
    /// <summary>Copper shape per copper layer; with one entry it applies to every copper layer.</summary>
    public Dictionary<LayerId, CopperLayerProps> CopperLayers { get; } = [];
    public DrillProps Drill { get; set; } = new();
    public MaskLayerProps FrontMask { get; set; } = new();
    public MaskLayerProps BackMask { get; set; } = new();

    /// <summary>
    /// The copper properties on <paramref name="layer"/>: its own entry, else the primary (first)
    /// entry when the padstack has copper there, else null.
    /// </summary>
    public CopperLayerProps? GetCopperProps(LayerId layer)
    {
        if (CopperLayers.TryGetValue(layer, out var own)) return own;
        if (!Layers.IsEmpty && !Layers.Contains(layer)) return null;
        return GetPrimaryCopperProps();
    }

    /// <summary>The front copper entry, else the first one, else null.</summary>
    public CopperLayerProps? GetPrimaryCopperProps() =>
        CopperLayers.TryGetValue(LayerId.FCu, out var front) ? front : CopperLayers.Values.FirstOrDefault();

    public PadstackDefinition Clone()
    {
        var copy = new PadstackDefinition
        {
            Mode = Mode,
            Layers = Layers,
            Drill = Drill with { },
            FrontMask = FrontMask with { },
            BackMask = BackMask with { },
        };
        foreach (var (layer, props) in CopperLayers)
            copy.CopperLayers[layer] = props with { Shape = props.Shape with { } };
        return copy;
    }
}

/// <summary>Copper on one layer of a padstack.</summary>
public sealed record CopperLayerProps
{
    public ShapeProps Shape { get; set; } = new();
    public ZoneConnection? ZoneConnection { get; set; }
    /// <summary>Custom copper primitives drawn on this layer of a custom-shaped pad.</summary>
    public List<Shape> CustomShapes { get; init; } = [];
}

/// <summary>The shape of a pad on one copper layer; Size and Offset in nm.</summary>
public sealed record ShapeProps
{
    public PadShape Shape { get; set; } = PadShape.Circle;
    public Vector2L Size { get; set; }
    public Vector2L Offset { get; set; }
    public double RoundRectRadiusRatio { get; set; }
}

/// <summary>The hole of a pad or via; Size in nm (X = Y for a round hole).</summary>
public sealed record DrillProps
{
    public PadDrillShape Shape { get; set; } = PadDrillShape.Undefined;
    public Vector2L Size { get; set; }
}

/// <summary>Solder mask and paste adjustments of one side; null means "not set".</summary>
public sealed record MaskLayerProps
{
    public long? SolderMaskMargin { get; set; }
    public long? SolderPasteMargin { get; set; }
    public double? SolderPasteMarginRatio { get; set; }
}
