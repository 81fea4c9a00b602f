/*
 * Groups edit commands into one undo step; the _executed flag makes Undo do nothing when the group
 * has not run or was already undone.
 */
namespace TorlaVo.Core.Editing.Commands;

/// <summary>
/// Several commands run as one step: executed in order, undone in reverse order.
/// </summary>
public sealed class CompositeCommand : IEditCommand
{
    readonly List<IEditCommand> _commands;
    bool _executed;

    public CompositeCommand(string description, IEnumerable<IEditCommand> commands)
        : this(description, commands, alreadyExecuted: false)
    {
    }

    /// <summary>
    /// EditHistory.CoalesceSince passes alreadyExecuted true because the merged commands have
    /// already run, so Undo works without a new Execute.
    /// </summary>
    internal CompositeCommand(string description, IEnumerable<IEditCommand> commands, bool alreadyExecuted)
    {
        Description = description;
        _commands = commands.ToList();
        _executed = alreadyExecuted;
    }

    public string Description { get; }

    public void Execute()
    {
        foreach (var command in _commands) command.Execute();
        _executed = true;
    }

    public void Undo()
    {
        if (!_executed) return;
        for (int i = _commands.Count - 1; i >= 0; i--) _commands[i].Undo();
        _executed = false;
    }
}
