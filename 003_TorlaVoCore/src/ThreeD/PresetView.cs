namespace TorlaVo.Core.ThreeD;

/// <summary>
/// The seven preset camera directions a 3D view's camera may be set to.
/// All but <see cref="Isometric"/> are axis-aligned.
/// </summary>
public enum PresetView
{
    /// <summary>Looking down -Z toward the board's top face.</summary>
    Top,
    /// <summary>Looking up toward the board's bottom face.</summary>
    Bottom,
    /// <summary>Looking toward the board's front edge.</summary>
    Front,
    /// <summary>Looking toward the board's rear edge.</summary>
    Back,
    /// <summary>Looking toward the board's left edge.</summary>
    Left,
    /// <summary>Looking toward the board's right edge.</summary>
    Right,
    /// <summary>Non-axis-aligned isometric view.</summary>
    Isometric
}
