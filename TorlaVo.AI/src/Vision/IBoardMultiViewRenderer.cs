using TorlaVo.Core.Model;

namespace TorlaVo.AI.Vision;

/// <summary>Renders a board as the set of canonical review views.</summary>
public interface IBoardMultiViewRenderer
{
    /// <summary>
    /// Each view is expected to use one of the keys in BoardRenderViews.
    /// </summary>
    IReadOnlyList<BoardRenderView> RenderViews(Board board);
}
