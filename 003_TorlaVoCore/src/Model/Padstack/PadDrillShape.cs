namespace TorlaVo.Core.Model.Padstack;

/// <summary>
/// Undefined comes first, so a default-initialised value means no shape was read.
/// </summary>
public enum PadDrillShape
{
    /// <summary>Shows the shape is not explicitly defined by the KiCad file</summary>
    Undefined,
    /// <summary>A round drill hole</summary>
    Circle,
    /// <summary>A slot-shaped (oblong) drill hole</summary>
    Oblong
}
