using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// A hierarchical sheet box: its file, name, pins, and the loaded child schematic when known.
/// </summary>
public sealed class SchSheet : SchematicItem
{
    public Vector2L Position { get; set; }
    public Vector2L Size { get; set; }
    public string SheetName { get; set; } = "";
    public string SheetFile { get; set; } = "";
    /// <summary>Sheetname, Sheetfile and user properties, with their placement.</summary>
    public List<SchField> Properties { get; set; } = [];
    public List<SchSheetPin> Pins { get; set; } = [];
    public List<SchSheetInstance> Instances { get; set; } = [];
    /// <summary>The child sheet's content, when the hierarchy was loaded.</summary>
    public Schematic? SubSchematic { get; set; }
}

/// <summary>A sheet pin, joined to the child sheet's hierarchical label of the same name.</summary>
public sealed class SchSheetPin : SchematicItem
{
    public string Name { get; set; } = "";
    public LabelShape Shape { get; set; }
    public Vector2L Position { get; set; }
    public double Orientation { get; set; }
    public long TextHeight { get; set; } = 12_700;
    public long TextWidth { get; set; } = 12_700;
}

/// <summary>A sheet's page number in one occurrence path.</summary>
public sealed class SchSheetInstance
{
    public string ProjectName { get; set; } = "";
    public string Path { get; set; } = "";
    public string Page { get; set; } = "";
}
