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
