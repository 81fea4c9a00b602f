using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.Editing.Commands;

/// <summary>
/// Places a footprint at a new position and orientation, carrying its pads, graphics, texts and
/// zones with it (they are held in board coordinates). Undo returns it to the old pose.
/// </summary>
public sealed class MoveFootprintCommand(Footprint footprint, Vector2L position, Angle orientation, string description) : IEditCommand
{
    Vector2L _oldPosition;
    Angle _oldOrientation;

    public string Description { get; } = description;

    public void Execute()
    {
        _oldPosition = footprint.Position;
        _oldOrientation = footprint.Orientation;
        FootprintPlacement.Place(footprint, position, orientation);
    }

    public void Undo() => FootprintPlacement.Place(footprint, _oldPosition, _oldOrientation);
}

/// <summary>
/// Moves a footprint to the other board side: mirrored left-right about its position, angle
/// negated, every front layer swapped with its back layer. Flipping twice restores it.
/// </summary>
public sealed class FlipFootprintCommand(Footprint footprint) : IEditCommand
{
    public string Description { get; } = $"Flip {footprint.Reference}";

    public void Execute() => FootprintPlacement.Flip(footprint);

    public void Undo() => FootprintPlacement.Flip(footprint);
}
