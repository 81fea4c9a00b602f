/*
 * Names plot output formats, with Undefined at -1 and formats numbered 1 to 6.
 */
namespace TorlaVo.Core.Model;

public enum PlotOutputFormat
{
    /// <summary>
    /// The default value 0 matches no named member.
    /// </summary>
    Undefined = -1,
    Gerber    = 1,
    Hpgl      = 2,
    Svg       = 3,
    Dxf       = 4,
    Pdf       = 5,
    Post      = 6
}
