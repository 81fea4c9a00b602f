using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Model;

/// <summary>
/// A copper zone or rule area (keepout). Outlines are the drawn polygons; FilledPolygons the
/// filled copper per layer as last computed. Lengths in nm.
/// </summary>
public sealed class Zone : BoardItem
{
    public string Name { get; set; } = "";
    public int NetCode { get; set; }
    public LayerSet Layers { get; set; }
    public List<List<Vector2L>> Outlines { get; set; } = [];
    public Dictionary<LayerId, List<List<Vector2L>>> FilledPolygons { get; } = [];
    /// <summary>The filled regions (layer, index into FilledPolygons) the filler kept although no copper of the zone's net touches them.</summary>
    public HashSet<(LayerId Layer, int Index)> IslandIndices { get; } = [];
    public int Priority { get; set; }
    public bool IsLocked { get; set; }

    public ZoneConnection PadConnection { get; set; } = ZoneConnection.ThermalRelief;
    public bool HasExplicitConnectPads { get; set; }
    public long Clearance { get; set; }
    public bool HasExplicitClearance { get; set; }
    public long MinThickness { get; set; }
    public long ThermalGap { get; set; }
    public long ThermalSpokeWidth { get; set; }
    public ZoneFillMode FillMode { get; set; }
    public bool HasExplicitFill { get; set; }
    public ZoneIslandRemovalMode IslandRemovalMode { get; set; }

    /// <summary>A teardrop KiCad generated at a pad or via (zone attr teardrop).</summary>
    public bool IsTeardrop { get; set; }
    public bool IsRuleArea { get; set; }
    public bool KeepoutNoTracks { get; set; }
    public bool KeepoutNoVias { get; set; }
    public bool KeepoutNoPads { get; set; }
    public bool KeepoutNoCopperPour { get; set; }
    public bool KeepoutNoFootprints { get; set; }

    /// <summary>The zone's exact source text when it was read from a file.</summary>
    public string? RawSExpr { get; set; }
}
