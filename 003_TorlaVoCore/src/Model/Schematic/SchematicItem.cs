using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// Base of every schematic object with a KiCad uuid. HasExplicitUuid is true when the file wrote
/// the uuid (or the item must be written with one).
/// </summary>
public abstract class SchematicItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public bool HasExplicitUuid { get; set; }
    /// <summary>The item's exact source text when it was read from a file; null for new items.</summary>
    public string? RawSExpr { get; set; }

    /// <summary>A copy of the item; lists of points are copied, the id is kept.</summary>
    public virtual SchematicItem Clone() => (SchematicItem)MemberwiseClone();
}

/// <summary>A wire segment. Coordinates in schematic units (1 unit = 100 nm).</summary>
public sealed class SchWire : SchematicItem
{
    public Vector2L Start { get; set; }
    public Vector2L End { get; set; }
    public long StrokeWidth { get; set; }
    public SchStrokeType StrokeStyle { get; set; }
    public string? StrokeColor { get; set; }
}

/// <summary>A bus segment.</summary>
public sealed class SchBus : SchematicItem
{
    public Vector2L Start { get; set; }
    public Vector2L End { get; set; }
}

/// <summary>A bus entry from Position to Position + Size.</summary>
public sealed class SchBusEntry : SchematicItem
{
    public Vector2L Position { get; set; }
    public Vector2L Size { get; set; }
}

/// <summary>A junction dot joining crossing wires.</summary>
public sealed class SchJunction : SchematicItem
{
    public Vector2L Position { get; set; }
}

/// <summary>A no-connect flag on a pin.</summary>
public sealed class SchNoConnect : SchematicItem
{
    public Vector2L Position { get; set; }
}

/// <summary>Common text placement of labels. Orientation in degrees (0, 90, 180, 270).</summary>
public abstract class SchLabelBase : SchematicItem
{
    public string Name { get; set; } = "";
    public Vector2L Position { get; set; }
    public double Orientation { get; set; }
    public long TextHeight { get; set; } = 12_700;
    public long TextWidth { get; set; } = 12_700;
    public long? Thickness { get; set; }
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public bool IsMirrored { get; set; }
    public TextJustifyH JustifyH { get; set; }
    public TextJustifyV JustifyV { get; set; }
}

/// <summary>A local net label.</summary>
public sealed class SchLabel : SchLabelBase;

/// <summary>A global net label.</summary>
public sealed class SchGlobalLabel : SchLabelBase
{
    public LabelShape Shape { get; set; }
}

/// <summary>A hierarchical label, joining a sheet's net to the sheet pin of the same name.</summary>
public sealed class SchHierarchicalLabel : SchLabelBase
{
    public LabelShape Shape { get; set; }
}

/// <summary>A directive label (net class flag and the like).</summary>
public sealed class SchDirectiveLabel : SchLabelBase
{
    public LabelShape Shape { get; set; }
}

/// <summary>A free text.</summary>
public sealed class SchText : SchematicItem
{
    public string Value { get; set; } = "";
    public Vector2L Position { get; set; }
    public double Orientation { get; set; }
    public long TextHeight { get; set; } = 12_700;
    public long TextWidth { get; set; } = 12_700;
    public bool IsBold { get; set; }
    public TextJustifyH JustifyH { get; set; }
}

/// <summary>A text inside a box from Start to End.</summary>
public sealed class SchTextBox : SchematicItem
{
    public string Value { get; set; } = "";
    public Vector2L Start { get; set; }
    public Vector2L End { get; set; }
}

/// <summary>A drawn shape: rectangle (Start, End), circle, arc or polyline (Points).</summary>
public sealed class SchShape : SchematicItem
{
    public SchShapeType ShapeType { get; set; }
    public Vector2L Start { get; set; }
    public Vector2L End { get; set; }
    public List<Vector2L> Points { get; set; } = [];

    public override SchematicItem Clone()
    {
        var copy = (SchShape)base.Clone();
        copy.Points = [.. Points];
        return copy;
    }
}

/// <summary>An embedded bitmap.</summary>
public sealed class SchImage : SchematicItem
{
    public Vector2L Position { get; set; }
}

/// <summary>A table of text cells.</summary>
public sealed class SchTable : SchematicItem;

/// <summary>A rule area polygon.</summary>
public sealed class SchRuleArea : SchematicItem
{
    public List<Vector2L> Points { get; set; } = [];
}

/// <summary>A named group of items, by member uuid.</summary>
public sealed class SchGroup : SchematicItem
{
    public string Name { get; set; } = "";
    public List<Guid> Members { get; } = [];
}
