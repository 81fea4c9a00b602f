using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Model;

/// <summary>
/// A placed footprint. Position/Orientation/Side place it on the board; its pads, graphics and
/// texts are held in board coordinates. Tokens the model does not interpret are kept raw in
/// UnknownTokens (tagged with the grammar phase they appeared in) for write-back.
/// </summary>
public sealed class Footprint : BoardItem
{
    public string LibraryId { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Value { get; set; } = "";
    public Vector2L Position { get; set; }
    public Angle Orientation { get; set; }
    public BoardSide Side { get; set; }
    public bool IsLocked { get; set; }
    public bool IsPlaced { get; set; }
    public bool Dnp { get; set; }

    public string? Version { get; set; }
    public string? Generator { get; set; }
    public string? GeneratorVersion { get; set; }
    /// <summary>True when version/generator sit on the footprint's own first line.</summary>
    public bool HasInlineHeader { get; set; }
    public string Description { get; set; } = "";
    public bool HasDescriptionToken { get; set; }
    public string Tags { get; set; } = "";
    public bool HasTagsToken { get; set; }
    public string? Path { get; set; }
    public string? SheetName { get; set; }
    public string? SheetFile { get; set; }

    public bool IsSmd { get; set; }
    public bool IsThroughHole { get; set; }
    public bool IsBoardOnly { get; set; }
    public bool ExcludeFromPosFiles { get; set; }
    public bool ExcludeFromBom { get; set; }
    public bool AllowMissingCourtyard { get; set; }
    public bool AllowSoldermaskBridges { get; set; }
    /// <summary>The attr token's exact source text.</summary>
    public string? RawAttrText { get; set; }

    public long? Clearance { get; set; }
    public ZoneConnection? ZoneConnection { get; set; }
    public long? ThermalSpokeWidth { get; set; }
    public long? ThermalGap { get; set; }
    public long? SolderMaskMargin { get; set; }
    public long? SolderPasteMargin { get; set; }
    public double? SolderPasteMarginRatio { get; set; }

    /// <summary>Properties other than Reference and Value, by name.</summary>
    public Dictionary<string, string> Fields { get; set; } = [];
    /// <summary>Every property token as written, in file order.</summary>
    public List<UnknownSExprNode> PropertyNodes { get; set; } = [];
    /// <summary>The visible property texts (reference, value, user fields) placed on the board.</summary>
    public List<PcbText> PropertyTexts { get; set; } = [];
    public List<Pad> Pads { get; set; } = [];
    /// <summary>Shapes, texts, text boxes, tables, barcodes and dimensions of the footprint.</summary>
    public List<BoardItem> Graphics { get; set; } = [];
    public List<Zone> Zones { get; set; } = [];
    public List<Model3D> Models { get; set; } = [];
    public List<FootprintVariant> Variants { get; set; } = [];
    public List<FootprintUnitInfo> UnitInfos { get; set; } = [];
    public List<string> NetTiePadGroups { get; set; } = [];
    public List<LayerId> PrivateLayers { get; set; } = [];
    public bool DuplicatePadNumbersAreJumpers { get; set; }
    public List<List<string>> JumperPadGroups { get; set; } = [];
    public List<string> ComponentClasses { get; set; } = [];
    public bool? EmbeddedFonts { get; set; }
    public List<EmbeddedFile> EmbeddedFiles { get; set; } = [];
    /// <summary>True when the last point token came before any pad.</summary>
    public bool PointTokensPrecedePads { get; set; }
    public List<UnknownSExprNode> UnknownTokens { get; set; } = [];

    /// <summary>
    /// A deep copy: pads, texts and shapes are copied so that moving the copy leaves this
    /// footprint untouched. Items without their own Clone are shared.
    /// </summary>
    public Footprint Clone()
    {
        var copy = (Footprint)MemberwiseClone();
        copy.Fields = new(Fields);
        copy.PropertyNodes = [.. PropertyNodes];
        copy.PropertyTexts = PropertyTexts.Select(t => t.Clone()).ToList();
        copy.Pads = Pads.Select(p => p.Clone()).ToList();
        copy.Graphics = Graphics.Select(g => g switch
        {
            Shape s => s.Clone(),
            PcbText t => t.Clone(),
            _ => g,
        }).ToList();
        copy.Zones = [.. Zones];
        copy.Models = [.. Models];
        copy.Variants = [.. Variants];
        copy.UnitInfos = [.. UnitInfos];
        copy.NetTiePadGroups = [.. NetTiePadGroups];
        copy.PrivateLayers = [.. PrivateLayers];
        copy.JumperPadGroups = JumperPadGroups.Select(g => g.ToList()).ToList();
        copy.ComponentClasses = [.. ComponentClasses];
        copy.EmbeddedFiles = [.. EmbeddedFiles];
        copy.UnknownTokens = [.. UnknownTokens];
        return copy;
    }

}

/// <summary>One unit of a multi-unit footprint: its name and pin numbers.</summary>
public sealed class FootprintUnitInfo
{
    public string? Name { get; set; }
    public List<string> Pins { get; } = [];
    /// <summary>The unit token's exact source text.</summary>
    public string? RawText { get; set; }
}

/// <summary>A footprint's overrides in one assembly variant.</summary>
public sealed class FootprintVariant
{
    public string Name { get; set; } = "";
    public bool? Dnp { get; set; }
    public bool? ExcludeFromBom { get; set; }
    public bool? ExcludeFromPosFiles { get; set; }
    public Dictionary<string, string> Fields { get; } = [];
}

/// <summary>A footprint's 3D model reference.</summary>
public sealed class Model3D
{
    public string Path { get; set; } = "";
    public bool IsHidden { get; set; }
    public string? RawSExpr { get; set; }
}

/// <summary>A file embedded in a footprint or board (name, type and encoded data kept as written).</summary>
public sealed class EmbeddedFile
{
    public string Name { get; set; } = "";
    public string? Type { get; set; }
    public string? Checksum { get; set; }
    public string? RawText { get; set; }
}
