using TorlaVo.Core.Erc;

namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// One schematic sheet file (.kicad_sch): header, embedded library symbols and every item.
/// Coordinates in schematic units (1 unit = 100 nm). FileOrderedItems keeps items in the order the
/// file gave them so a write-back keeps that order.
/// </summary>
public sealed class Schematic
{
    public Guid Uuid { get; set; } = Guid.NewGuid();
    /// <summary>True when the root uuid is written to the file.</summary>
    public bool HasExplicitUuid { get; set; }
    public int FormatVersion { get; set; } = 20250114;
    public string Generator { get; set; } = "eeschema";
    public string? GeneratorVersion { get; set; }
    public string Paper { get; set; } = "A4";
    public bool IsPortraitPaper { get; set; }
    public string? Title { get; set; }
    public string? Date { get; set; }
    public string? Revision { get; set; }
    public string? Company { get; set; }
    public bool? EmbeddedFonts { get; set; }
    /// <summary>The file the sheet was read from, null for a sheet built in memory or from text.</summary>
    public string? SourceFilePath { get; set; }
    public ErcSettings ErcSettings { get; set; } = new();

    /// <summary>Embedded symbol definitions by the name written in the file ("Library:Symbol").</summary>
    public Dictionary<string, LibSymbol> LibSymbols { get; set; } = new(StringComparer.Ordinal);
    public List<SchSymbol> Symbols { get; set; } = [];
    public List<SchWire> Wires { get; set; } = [];
    public List<SchBus> Buses { get; set; } = [];
    public List<SchBusEntry> BusEntries { get; set; } = [];
    public List<SchJunction> Junctions { get; set; } = [];
    public List<SchNoConnect> NoConnects { get; set; } = [];
    public List<SchLabel> Labels { get; set; } = [];
    public List<SchGlobalLabel> GlobalLabels { get; set; } = [];
    public List<SchHierarchicalLabel> HierarchicalLabels { get; set; } = [];
    public List<SchDirectiveLabel> DirectiveLabels { get; set; } = [];
    public List<SchText> Texts { get; set; } = [];
    public List<SchTextBox> TextBoxes { get; set; } = [];
    public List<SchShape> Shapes { get; set; } = [];
    public List<SchImage> Images { get; set; } = [];
    public List<SchTable> Tables { get; set; } = [];
    public List<SchRuleArea> RuleAreas { get; set; } = [];
    public List<SchGroup> Groups { get; set; } = [];
    public List<SchSheet> Sheets { get; set; } = [];
    public List<SchSheetInstance> SheetInstances { get; set; } = [];
    /// <summary>The legacy root-level symbol_instances table.</summary>
    public List<SchSymbolInstance> SymbolInstances { get; set; } = [];
    /// <summary>Items in file order (new items are appended).</summary>
    public List<SchematicItem> FileOrderedItems { get; set; } = [];
    /// <summary>Header tokens before the first item and tokens after the items, as read.</summary>
    internal List<UnknownSExprNode> LeadingTokens { get; } = [];
    internal List<UnknownSExprNode> TrailingTokens { get; } = [];

    /// <summary>Every item of the sheet (not of child sheets).</summary>
    public IEnumerable<SchematicItem> AllItems() =>
        Symbols.Cast<SchematicItem>().Concat(Wires).Concat(Buses).Concat(BusEntries).Concat(Junctions)
            .Concat(NoConnects).Concat(Labels).Concat(GlobalLabels).Concat(HierarchicalLabels)
            .Concat(DirectiveLabels).Concat(Texts).Concat(TextBoxes).Concat(Shapes).Concat(Images)
            .Concat(Tables).Concat(RuleAreas).Concat(Groups).Concat(Sheets);

    /// <summary>Makes the serializer write the sheet's uuid even though it was not read from a file.</summary>
    public void MarkUuidForSerialization() => HasExplicitUuid = true;

    /// <summary>The sheet's paper and title block as page settings (size in mm, turned for portrait).</summary>
    public PageSettings ToPageSettings() => new()
    {
        PaperSize = Paper,
        IsPortrait = IsPortraitPaper,
        Title = Title,
        Date = Date,
        Revision = Revision,
        Company = Company,
    };
}
