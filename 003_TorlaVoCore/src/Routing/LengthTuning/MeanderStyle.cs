namespace TorlaVo.Core.Routing.LengthTuning;

/// <summary>Corner style of a length-tuning meander.</summary>
public enum MeanderStyle
{
    /// <summary>
    /// Sharp45 is zero, so meanders default to 45-degree corners.
    /// </summary>
    Sharp45,
    Rounded
}
