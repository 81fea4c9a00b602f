using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Editing;

/// <summary>
/// Edits and look-ups on placed schematic items.
/// </summary>
public static class SchematicItemOperations
{
    /// <summary>The embedded definition a placed symbol uses: its lib_name when given, else its lib_id.</summary>
    public static bool TryResolveLibSymbol(SchSymbol symbol, IReadOnlyDictionary<string, LibSymbol> libSymbols, out LibSymbol libSymbol)
    {
        libSymbol = libSymbols.GetValueOrDefault(symbol.LibName ?? symbol.LibId)!;
        return libSymbol is not null;
    }

    /// <summary>
    /// The angle a symbol field is drawn at: its own angle turned with the symbol, folded to 0
    /// (horizontal) or 90 (vertical) because KiCad never draws field text upside down.
    /// </summary>
    public static double ComputeFieldDrawnOrientation(SchField field, double symbolOrientation) =>
        ((field.Orientation + symbolOrientation) % 180 + 180) % 180;

    /// <summary>
    /// Commands moving a symbol by <paramref name="delta"/> with its fields (KiCad's move: wires
    /// stay where they are).
    /// </summary>
    public static List<IEditCommand> CreateMoveCommands(SchSymbol symbol, Vector2L delta) =>
        [new MoveSymbolCommand(symbol, delta)];

    sealed class MoveSymbolCommand(SchSymbol symbol, Vector2L delta) : IEditCommand
    {
        public string Description => $"Move {symbol.Reference}";

        public void Execute() => Shift(delta);

        public void Undo() => Shift(-delta);

        void Shift(Vector2L by)
        {
            symbol.Position += by;
            foreach (var field in symbol.Fields) field.Position += by;
        }
    }
}
