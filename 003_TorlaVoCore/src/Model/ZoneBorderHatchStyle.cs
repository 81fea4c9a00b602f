namespace TorlaVo.Core.Model;

/// <summary>How a zone outline is hatched on screen.</summary>
public enum ZoneBorderHatchStyle
{
    /// <summary>
    /// None is zero, so a default-initialised zone outline has no hatching.
    /// </summary>
    None,
    DiagonalEdge,
    DiagonalFull,
}
