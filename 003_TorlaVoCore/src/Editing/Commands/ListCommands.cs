namespace TorlaVo.Core.Editing.Commands;

/// <summary>Appends an item to a model list; undo removes it again.</summary>
public sealed class AddToListCommand<T>(IList<T> list, T item, string description) : IEditCommand
{
    public string Description { get; } = description;

    public void Execute() => list.Add(item);

    public void Undo() => list.Remove(item);
}

/// <summary>Removes an item from a model list; undo puts it back at the index it had.</summary>
public sealed class RemoveFromListCommand<T>(IList<T> list, T item, string description) : IEditCommand
{
    int _index = -1;

    public string Description { get; } = description;

    public void Execute()
    {
        _index = list.IndexOf(item);
        if (_index >= 0) list.RemoveAt(_index);
    }

    public void Undo()
    {
        if (_index < 0) return;
        list.Insert(Math.Min(_index, list.Count), item);
        _index = -1;
    }
}
