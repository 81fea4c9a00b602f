/*
 * Translates Eagle's numeric layer numbers into LayerId values through one fixed lookup table that
 * is built once and only read. Several Eagle numbers share a target, so the mapping cannot be
 * reversed. Callers choose between a try-style lookup and one that falls back to front copper.
 */
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.IO.Import;

/// <summary>
/// Maps Eagle layer numbers to TorlaVo <see cref="LayerId"/> values.
/// Eagle uses a 1..255 numeric scheme; we cover the layers that exist on PCB files.
/// </summary>
internal static class EagleLayerMap
{
    /// <summary>
    /// Copper numbers 1 to 16 map in order: 1 is front, 16 is back, and 2 to 15 become In1Cu to
    /// In14Cu. Numbers with no entry, such as 17 or 50, are not mapped.
    /// </summary>
    private static readonly Dictionary<int, LayerId> s_map = new()
    {
        // Copper
        [1]  = LayerId.FCu,
        [2]  = LayerId.In1Cu,
        [3]  = LayerId.In2Cu,
        [4]  = LayerId.In3Cu,
        [5]  = LayerId.In4Cu,
        [6]  = LayerId.In5Cu,
        [7]  = LayerId.In6Cu,
        [8]  = LayerId.In7Cu,
        [9]  = LayerId.In8Cu,
        [10] = LayerId.In9Cu,
        [11] = LayerId.In10Cu,
        [12] = LayerId.In11Cu,
        [13] = LayerId.In12Cu,
        [14] = LayerId.In13Cu,
        [15] = LayerId.In14Cu,
        [16] = LayerId.BCu,

        // Silkscreen
        [21] = LayerId.FSilkS,
        [22] = LayerId.BSilkS,

        // Board outline
        [20] = LayerId.EdgeCuts,

        // Fabrication
        [25] = LayerId.FFab,
        [26] = LayerId.BFab,

        // Additional layers
        [27] = LayerId.FFab,
        [28] = LayerId.BFab,
        [29] = LayerId.FMask,
        [30] = LayerId.BMask,
        [31] = LayerId.FPaste,
        [32] = LayerId.BPaste,
        [35] = LayerId.FAdhes,
        [36] = LayerId.BAdhes,

        // Courtyard
        [39] = LayerId.FCrtYd,
        [40] = LayerId.BCrtYd,
        [41] = LayerId.FCrtYd,
        [42] = LayerId.BCrtYd,

        // Board outline
        [43] = LayerId.EdgeCuts,
        [44] = LayerId.EdgeCuts,
        [45] = LayerId.EdgeCuts,
        [46] = LayerId.EdgeCuts,

        // Fabrication
        [47] = LayerId.FFab,
        [48] = LayerId.FFab,
        [49] = LayerId.FFab,
        [51] = LayerId.FFab,
        [52] = LayerId.BFab,
    };

    /// <summary>
    /// Returns false for an unlisted number and leaves layerId at its default value.
    /// </summary>
    public static bool TryGetLayerId(int eagleLayer, out LayerId layerId) =>
        s_map.TryGetValue(eagleLayer, out layerId);

    /// <summary>
    /// An unlisted number, such as 50 or 200, yields FCu, so the result cannot tell an unknown
    /// layer from top copper.
    /// </summary>
    public static LayerId GetLayerId(int eagleLayer) =>
        s_map.TryGetValue(eagleLayer, out var id) ? id : LayerId.FCu;
}
