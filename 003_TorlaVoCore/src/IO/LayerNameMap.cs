using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.IO;

/// <summary>
/// KiCad's canonical layer names ("F.Cu", "In1.Cu", "Edge.Cuts", "User.1"...) and the
/// <see cref="LayerId"/> they stand for. The layer-table ordinal KiCad writes is the LayerId value.
/// </summary>
public static class LayerNameMap
{
    static readonly Dictionary<string, LayerId> ByName = new(StringComparer.Ordinal);
    static readonly Dictionary<LayerId, string> ById = [];

    static LayerNameMap()
    {
        void Add(LayerId id, string name, params string[] aliases)
        {
            ById[id] = name;
            ByName[name] = id;
            foreach (var alias in aliases) ByName[alias] = id;
        }
        Add(LayerId.FCu, "F.Cu");
        Add(LayerId.BCu, "B.Cu");
        for (int n = 1; n <= 30; n++)
            Add((LayerId)(2 * n + 2), $"In{n}.Cu");
        Add(LayerId.FMask, "F.Mask");
        Add(LayerId.BMask, "B.Mask");
        Add(LayerId.FSilkS, "F.SilkS", "F.Silkscreen");
        Add(LayerId.BSilkS, "B.SilkS", "B.Silkscreen");
        Add(LayerId.FAdhes, "F.Adhes", "F.Adhesive");
        Add(LayerId.BAdhes, "B.Adhes", "B.Adhesive");
        Add(LayerId.FPaste, "F.Paste");
        Add(LayerId.BPaste, "B.Paste");
        Add(LayerId.DwgsUser, "Dwgs.User", "User.Drawings");
        Add(LayerId.CmtsUser, "Cmts.User", "User.Comments");
        Add(LayerId.Eco1User, "Eco1.User", "User.Eco1");
        Add(LayerId.Eco2User, "Eco2.User", "User.Eco2");
        Add(LayerId.EdgeCuts, "Edge.Cuts");
        Add(LayerId.Margin, "Margin");
        Add(LayerId.FCrtYd, "F.CrtYd", "F.Courtyard");
        Add(LayerId.BCrtYd, "B.CrtYd", "B.Courtyard");
        Add(LayerId.FFab, "F.Fab");
        Add(LayerId.BFab, "B.Fab");
        Add(LayerId.Rescue, "Rescue");
        for (int n = 1; n <= 45; n++)
            Add(Enum.Parse<LayerId>($"User{n}"), $"User.{n}");
    }

    public static bool TryGetLayerId(string name, out LayerId id) => ByName.TryGetValue(name, out id);

    /// <summary>The layer for a canonical or user-visible name; throws for an unknown name.</summary>
    public static LayerId GetLayerId(string name) =>
        ByName.TryGetValue(name, out var id) ? id : throw new ParseException($"Unknown layer '{name}'.");

    /// <summary>The canonical name KiCad writes for the layer.</summary>
    public static string GetLayerName(LayerId id) => ById[id];

    /// <summary>The ordinal KiCad writes in the board's layers table.</summary>
    public static int GetKiCadOrdinal(LayerId id) => (int)id;
}
