namespace TorlaVo.AI.Vision;

/// <summary>
/// Picks simple or architecture-level analysis of the rendered schematic.
/// </summary>
public enum VisionTier
{
    Simple,
    Architecture,
    /// <summary>The cheap per-edit review pass (a small model).</summary>
    Fast,
    /// <summary>The review a free account gets (a small model).</summary>
    Free,
    /// <summary>The paid review by a stronger model.</summary>
    Skilled
}
