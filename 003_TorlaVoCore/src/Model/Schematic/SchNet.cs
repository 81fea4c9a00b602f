using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Schematic;

/// <summary>A net: its name and the symbol pins on it.</summary>
public sealed class SchNet(string name)
{
    public string Name { get; } = name;
    public List<SchNetPin> Pins { get; } = [];
}

/// <summary>A placed symbol pin on a sheet of the graph.</summary>
public sealed record SchNetPin(SchSymbol Symbol, LibSymbolPin LibPin, string PinNumber, Vector2L WorldPosition, int SheetIndex);

/// <summary>What the wires of one sheet join at one place: wires, pins and connection points.</summary>
public sealed class SchNetFragment
{
    public List<SchWire> Wires { get; } = [];
    public List<SchNetPin> Pins { get; } = [];
    internal List<Vector2L> Points { get; } = [];

    internal bool Contains(Vector2L position) =>
        Points.Contains(position) || Wires.Any(w => w.Start == position || w.End == position);
}
