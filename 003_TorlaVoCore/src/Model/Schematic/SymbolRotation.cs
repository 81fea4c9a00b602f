using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// Quarter turns of placed symbols: each step adds 90° to the orientation, and the fields turn
/// about the symbol with it so they keep their place beside the body.
/// </summary>
public static class SymbolRotation
{
    public static IEditCommand CreateQuarterTurnCommand(SchSymbol symbol, int steps) => new QuarterTurnCommand(symbol, steps);

    sealed class QuarterTurnCommand(SchSymbol symbol, int steps) : IEditCommand
    {
        public string Description => $"Rotate {symbol.Reference}";

        public void Execute() => Turn(steps);

        public void Undo() => Turn(-steps);

        void Turn(int quarters)
        {
            var degrees = 90.0 * quarters;
            symbol.Orientation = ((symbol.Orientation + degrees) % 360 + 360) % 360;
            foreach (var field in symbol.Fields)
                field.Position = symbol.Position + Vector2L.Rotate(field.Position - symbol.Position, degrees);
        }
    }
}
