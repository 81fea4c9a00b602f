namespace TorlaVo.Core.ThreeD.Measurement;

/// <summary>The quantity a 3D measurement reports.</summary>
public enum MeasurementType
{
    /// <summary>
    /// Distance is zero and is therefore the default reported quantity.
    /// </summary>
    Distance,
    Angle,
    Area,
    Volume
}
