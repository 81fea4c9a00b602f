namespace TorlaVo.Core.Model.Schematic;

/// <summary>
/// Resolution kind of a schematic symbol.
/// </summary>
public enum PowerScope
{
    /// <summary>
    /// None is zero, so a default symbol has no power resolution scope.
    /// </summary>
    None,
    Global,
    Local
}
