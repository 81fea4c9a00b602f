namespace TorlaVo.Core.Model.Padstack;

/// <summary>
/// How a pad connects to a surrounding copper zone.
/// </summary>
public enum ZoneConnection
{
    /// <summary>
    /// Inherited is zero, so an unset connection is Inherited rather than None.
    /// </summary>
    Inherited = 0,
    None = 1,
    ThermalRelief = 2,
    Solid = 3,
    Yes = 4,
    ThruHoleOnly = 5
}
