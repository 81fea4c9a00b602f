namespace TorlaVo.Core.Editing;

/// <summary>Adds an item to a schematic or board item list; undo removes it.</summary>
public sealed class AddItemCommand<T>(List<T> items, T item, string description) : IEditCommand
{
    public string Description { get; } = description;

    public void Execute() => items.Add(item);

    public void Undo() => items.Remove(item);
}

/// <summary>Removes an item from a schematic or board item list; undo restores it at its index.</summary>
public sealed class RemoveItemCommand<T>(List<T> items, T item, string description) : IEditCommand
{
    int _index = -1;

    public string Description { get; } = description;

    public void Execute()
    {
        _index = items.IndexOf(item);
        if (_index >= 0) items.RemoveAt(_index);
    }

    public void Undo()
    {
        if (_index < 0) return;
        items.Insert(Math.Min(_index, items.Count), item);
        _index = -1;
    }
}
