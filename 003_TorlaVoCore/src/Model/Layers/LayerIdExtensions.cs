namespace TorlaVo.Core.Model.Layers;

/// <summary>
/// Classification helpers over <see cref="LayerId"/>: copper layers have even values, F.Cu is 0,
/// B.Cu is 2 and In n Cu is 2n + 2.
/// </summary>
public static class LayerIdExtensions
{
    public const LayerId FrontCopper = LayerId.FCu;
    public const LayerId BackCopper = LayerId.BCu;

    public static bool IsCopperLayer(this LayerId layer) => (int)layer is >= 0 and <= 62 && ((int)layer & 1) == 0;

    public static bool IsInnerCopperLayer(this LayerId layer) => layer.IsCopperLayer() && (int)layer >= (int)LayerId.In1Cu;
}
