namespace TorlaVo.Core.Editing;

/// <summary>
/// An undoable edit of a board or schematic. Execute may be called again after Undo (redo).
/// </summary>
public interface IEditCommand
{
    string Description { get; }
    void Execute();
    void Undo();
}
