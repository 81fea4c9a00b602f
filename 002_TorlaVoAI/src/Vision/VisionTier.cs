namespace TorlaVo.AI.Vision;

/// <summary>
/// Picks simple or architecture-level analysis of the rendered schematic.
/// </summary>
public enum VisionTier
{
    Simple,
    Architecture
}
