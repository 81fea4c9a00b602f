using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// A placed symbol: library id, placement (schematic units, degrees), unit, fields and pins.
/// Reference, Value and Footprint read and write the fields of those names.
/// </summary>
public sealed partial class SchSymbol : SchematicItem
{
    public const string ReferenceField = "Reference";
    public const string ValueField = "Value";
    public const string FootprintField = "Footprint";

    public string LibId { get; set; } = "";
    /// <summary>The lib_name the file gave when the embedded definition differs from LibId.</summary>
    public string? LibName { get; set; }
    public Vector2L Position { get; set; }
    public double Orientation { get; set; }
    public MirrorDirection Mirror { get; set; }
    public int Unit { get; set; } = 1;
    public int BodyStyle { get; set; } = 1;
    public bool InBom { get; set; } = true;
    public bool OnBoard { get; set; } = true;
    public bool Dnp { get; set; }
    public List<SchField> Fields { get; set; } = [];
    public List<SchPin> Pins { get; set; } = [];
    public List<SchSymbolInstance> Instances { get; set; } = [];

    public string Reference
    {
        get => GetFieldValue(ReferenceField);
        set => SetFieldValue(ReferenceField, value);
    }

    public string Value
    {
        get => GetFieldValue(ValueField);
        set => SetFieldValue(ValueField, value);
    }

    public string Footprint
    {
        get => GetFieldValue(FootprintField);
        set => SetFieldValue(FootprintField, value);
    }

    /// <summary>The value of the named field, "" when the symbol has none.</summary>
    public string GetFieldValue(string name) => Fields.Find(f => f.Name == name)?.Value ?? "";

    void SetFieldValue(string name, string value)
    {
        var field = Fields.Find(f => f.Name == name);
        if (field is null)
            Fields.Add(new SchField { Name = name, Value = value, Position = Position });
        else
            field.Value = value;
    }

    public override SchematicItem Clone()
    {
        var copy = (SchSymbol)base.Clone();
        copy.Fields = Fields.Select(f => f.Clone()).ToList();
        copy.Pins = Pins.Select(p => (SchPin)p.Clone()).ToList();
        copy.Instances = Instances.Select(i => i.Clone()).ToList();
        return copy;
    }
}

/// <summary>A symbol or sheet property with its text placement (schematic units, degrees).</summary>
public sealed class SchField
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public Vector2L Position { get; set; }
    public double Orientation { get; set; }
    public long TextHeight { get; set; } = 12_700;
    public long TextWidth { get; set; } = 12_700;
    public long? Thickness { get; set; }
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public bool IsHidden { get; set; }
    public bool IsMirrored { get; set; }
    public TextJustifyH JustifyH { get; set; }
    public TextJustifyV JustifyV { get; set; }

    public SchField Clone() => (SchField)MemberwiseClone();
}

/// <summary>A placed symbol's pin: number and uuid (geometry comes from the library symbol).</summary>
public sealed class SchPin : SchematicItem
{
    public string Number { get; set; } = "";
}

/// <summary>A symbol's reference and unit in one sheet occurrence (path of sheet uuids).</summary>
public sealed class SchSymbolInstance
{
    public string ProjectName { get; set; } = "";
    public string Path { get; set; } = "";
    public string Reference { get; set; } = "";
    public int Unit { get; set; } = 1;

    public SchSymbolInstance Clone() => (SchSymbolInstance)MemberwiseClone();
}
