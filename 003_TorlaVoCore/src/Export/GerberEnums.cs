namespace TorlaVo.Core.Export;

/// <summary>
/// The standard Gerber aperture templates (C, R, O, P) and apertures built from a macro (AM).
/// </summary>
public enum GerberApertureType
{
    Circle,
    Rectangle,
    Obround,
    Polygon,
    Macro
}

/// <summary>Coordinate units of a Gerber file (%MOMM / %MOIN).</summary>
public enum GerberUnits
{
    Millimeters,
    Inches
}

/// <summary>Load polarity (%LPD dark adds material, %LPC clear removes it).</summary>
public enum GerberPolarity
{
    Dark,
    Clear
}

/// <summary>Interpolation mode of a draw: G01 linear, G02 clockwise arc, G03 counter-clockwise arc.</summary>
public enum GerberInterpolation
{
    Linear,
    ClockwiseCircular,
    CounterClockwiseCircular
}
