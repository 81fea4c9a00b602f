using TorlaVo.Core.Model;

namespace TorlaVo.AI.Vision;

/// <summary>Renders a board's footprints - placed, rotated, and labeled with each pad's pin
/// name - to a top-down PNG. Returns null when the board has no footprints with pad
/// geometry.</summary>
public interface IBoardRasterizer
{
    /// <summary>
    /// A null result means nothing could be drawn, not a failure, so callers must handle it rather
    /// than publish an empty image.
    /// </summary>
    byte[]? RenderPng(Board board);
}
