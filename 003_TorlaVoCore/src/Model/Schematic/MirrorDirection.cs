namespace TorlaVo.Core.Model.Schematic;

/// <summary>Axes a schematic item is mirrored about.</summary>
public enum MirrorDirection
{
    /// <summary>
    /// Implicit values make XY (3) equal X | Y, although the enum is not marked Flags.
    /// </summary>
    None,
    X,
    Y,
    XY
}
