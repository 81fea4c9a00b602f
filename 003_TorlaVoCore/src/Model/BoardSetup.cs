using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Model;

/// <summary>
/// Board setup and design-rule minimums (nm), origins, and the net classes of the board setup.
/// </summary>
public sealed class BoardSetup
{
    public long MinTrackWidth { get; set; } = 200_000;
    public long MinCopperClearance { get; set; } = 200_000;
    public long MinViaDiameter { get; set; } = 500_000;
    public long MinViaDrill { get; set; } = 300_000;
    public long MinViaAnnulus { get; set; } = 100_000;
    public long MinHoleClearance { get; set; } = 250_000;
    public long MinEdgeClearance { get; set; } = 500_000;
    public long DefaultZoneClearance { get; set; } = 500_000;
    /// <summary>The width of the last track drawn (0 when unknown).</summary>
    public long LastTraceWidth { get; set; }
    public Vector2L? AuxAxisOrigin { get; set; }
    public Vector2L? GridOrigin { get; set; }
    public Dictionary<string, NetClass> NetClasses { get; } = new(StringComparer.Ordinal);
}

/// <summary>The drawing sheet: paper size (KiCad name, turned when portrait) and title block.</summary>
public sealed class PageSettings
{
    public string PaperSize { get; set; } = "A4";
    public bool IsPortrait { get; set; }
    public long WidthMm => SchematicGeometry.PaperSizeMm(PaperSize, IsPortrait).Width;
    public long HeightMm => SchematicGeometry.PaperSizeMm(PaperSize, IsPortrait).Height;
    public string? Title { get; set; }
    public string? Date { get; set; }
    public string? Revision { get; set; }
    public string? Company { get; set; }
}

/// <summary>An assembly variant defined by the board.</summary>
public sealed record BoardVariant(string Name, string? Description);
