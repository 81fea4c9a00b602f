using System.Globalization;
using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.IO;

/// <summary>
/// Angles as KiCad writes them: degrees with up to six decimals, no trailing zeros, no "-0".
/// </summary>
public static class KiCadAngleText
{
    public static string Format(double degrees)
    {
        var text = Math.Round(degrees, 6).ToString("0.######", CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
    }

    public static string Format(Angle angle) => Format(angle.Degrees);
}
