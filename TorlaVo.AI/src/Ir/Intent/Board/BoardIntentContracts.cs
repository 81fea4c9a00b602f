/*
 * Board intent vocabulary: attract or repel block separation, the four board edges, and an author
 * that asynchronously produces board intent from a design, its parts grouped under string keys, an
 * optional baseline and optional guard findings.
 */
namespace TorlaVo.AI.Ir.Intent.Board;

public enum BlockSeparationKind
{
    Attract,
    Repel,
}

public enum BoardEdge
{
    North,
    East,
    South,
    West,
}

public interface IBoardIntentAuthor
{
    Task<BoardIntentAuthorResult> AuthorAsync(
        BoardDesign design,
        IReadOnlyList<(string, IReadOnlyList<DesignPart>)> blocks,
        BoardIntentBaselineReference? baseline = null,
        IReadOnlyList<string>? guardFindings = null,
        CancellationToken ct = default);
}
