namespace TorlaVo.Core.Model.Layers;

/// <summary>
/// The copper layers of a board in stack order (F.Cu, In1.Cu.., B.Cu) and the role of each: outer
/// layers carry signals; from four layers up the first inner layer is a ground plane and the last
/// inner layer a power plane, the others signals.
/// </summary>
public sealed class CopperStackup
{
    /// <summary>A two-layer board.</summary>
    public static CopperStackup Default { get; } = new(2);

    public int LayerCount { get; }
    /// <summary>Copper layers from front to back.</summary>
    public IReadOnlyList<LayerId> Layers { get; }
    /// <summary>The inner layers given to ground or power planes.</summary>
    public IReadOnlyList<LayerId> PowerPlanes { get; }

    CopperStackup(int layerCount)
    {
        LayerCount = layerCount;
        var layers = new List<LayerId> { LayerId.FCu };
        for (int n = 1; n <= layerCount - 2; n++) layers.Add((LayerId)(2 * n + 2));
        layers.Add(LayerId.BCu);
        Layers = layers;
        PowerPlanes = layers.Where(l => RoleOf(l) != LayerRole.Signal).ToList();
    }

    /// <summary>A stackup of <paramref name="layerCount"/> copper layers: an even count from 2 to 32.</summary>
    public static bool TryCreate(int layerCount, out CopperStackup stackup, out string error)
    {
        if (layerCount < 2 || layerCount > 32 || layerCount % 2 != 0)
        {
            stackup = Default;
            error = $"A board needs an even number of copper layers from 2 to 32, not {layerCount}.";
            return false;
        }
        stackup = layerCount == 2 ? Default : new CopperStackup(layerCount);
        error = "";
        return true;
    }

    public LayerRole RoleOf(LayerId layer)
    {
        if (LayerCount < 4 || !layer.IsInnerCopperLayer()) return LayerRole.Signal;
        if (layer == LayerId.In1Cu) return LayerRole.Ground;
        return (int)layer == 2 * (LayerCount - 2) + 2 ? LayerRole.Power : LayerRole.Signal;
    }
}
