using TorlaVo.Core.Editing.Commands;

namespace TorlaVo.Core.Editing;

/// <summary>
/// The undo stack of executed edit commands. A depth taken from <see cref="UndoStackDepth"/>
/// marks a point that edits can later be undone to, merged after, or forgotten after.
/// </summary>
public sealed class EditHistory
{
    readonly List<IEditCommand> _undo = [];

    public int UndoStackDepth => _undo.Count;

    /// <summary>Runs the command and makes it the newest undo step.</summary>
    public void Execute(IEditCommand command)
    {
        command.Execute();
        _undo.Add(command);
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var command = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        command.Undo();
    }

    /// <summary>Undoes steps, newest first, until the undo stack is <paramref name="depth"/> deep.</summary>
    public void UndoToDepth(int depth)
    {
        while (_undo.Count > Math.Max(depth, 0)) Undo();
    }

    /// <summary>Keeps the edits made after <paramref name="depth"/> but forgets them as undo steps.</summary>
    public void TrimUndoToDepth(int depth)
    {
        depth = Math.Max(depth, 0);
        if (depth < _undo.Count) _undo.RemoveRange(depth, _undo.Count - depth);
    }

    /// <summary>Merges the steps made after <paramref name="depth"/> into one undo step.</summary>
    public void CoalesceSince(int depth, string description)
    {
        depth = Math.Max(depth, 0);
        if (_undo.Count - depth < 2) return;
        var merged = new CompositeCommand(description, _undo.GetRange(depth, _undo.Count - depth), alreadyExecuted: true);
        _undo.RemoveRange(depth, _undo.Count - depth);
        _undo.Add(merged);
    }
}
