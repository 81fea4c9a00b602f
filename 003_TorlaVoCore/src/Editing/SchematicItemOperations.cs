using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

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
    /// The drawn box of a symbol field: its text measured in the stroke font, placed at the field's
    /// position at its drawn angle. The justification is the field's own in the symbol's frame, so it
    /// flips along an axis the symbol's rotation or mirror turns against the drawn text.
    /// </summary>
    public static Box2L ComputeFieldBounds(SchField field, SchSymbol symbol)
    {
        var pose = SchematicStrokeTextGeometry.ResolveSymbolFieldPose(field.Orientation, symbol.Orientation,
            symbol.Mirror, field.JustifyH, field.JustifyV);
        return SchematicGeometry.TextLineBoxes(field.Value, field.Position, pose.OrientationDegrees, field.TextWidth,
            field.TextHeight, pose.JustifyH, pose.JustifyV).Aggregate((a, b) => a.Union(b));
    }

    /// <summary>
    /// The advance of <paramref name="text"/> in KiCad's stroke font at glyph size
    /// <paramref name="size"/>: each glyph's advance is a share of the size by its shape (narrow
    /// strokes, round lower case, capitals and digits, wide letters); the widest line of a
    /// multi-line text.
    /// </summary>
    public static long MeasureStrokeTextWidth(string text, long size) =>
        text.Split('\n').Max(line => (long)Math.Round(line.Sum(GlyphAdvance) * size));

    static double GlyphAdvance(char c) => c switch
    {
        ' ' => 0.70,
        '.' or ',' or ':' or ';' or '\'' or '!' or '|' or '`' or 'i' or 'l' => 0.40,
        '(' or ')' or '[' or ']' or '{' or '}' or 'I' or 'j' or 'f' or 't' or 'r' or '1' or '-' => 0.56,
        'M' or 'W' or 'm' or 'w' or '@' or '%' => 1.10,
        _ when char.IsUpper(c) || char.IsDigit(c) => 0.90,
        _ => 0.80,
    };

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
