using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Model;

/// <summary>
/// Base of every board object that carries a KiCad uuid.
/// </summary>
public abstract class BoardItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
}

/// <summary>
/// A board object drawn on one layer.
/// </summary>
public abstract class LayeredBoardItem : BoardItem
{
    public LayerId Layer { get; set; }

    /// <summary>The item's exact source text when it was read from a file; null for new items.</summary>
    public string? RawSExpr { get; set; }
}
