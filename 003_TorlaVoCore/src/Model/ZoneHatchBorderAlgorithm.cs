namespace TorlaVo.Core.Model;

/// <summary>Which width drives the border of a hatched zone fill.</summary>
public enum ZoneHatchBorderAlgorithm
{
    /// <summary>
    /// MinThickness is zero and is the default border width source.
    /// </summary>
    MinThickness,
    HatchThickness,
}
