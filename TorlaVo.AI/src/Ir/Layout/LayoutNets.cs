/*
 * Classifies net names for layout as no-connect, positive rail, ground or signal, passing rail and
 * ground tests to PowerNetClassifier, and parses rail names into volts.
 */
using System.Globalization;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>Net-name conventions for alignment layout (supply rails vs signal vs no-connect).</summary>
public static class LayoutNets
{
    public static bool IsPositiveRail(string net)
        => TorlaVo.Core.DesignQuality.PowerNetClassifier.IsPositiveRail(net);

    public static bool IsGround(string net)
        => TorlaVo.Core.DesignQuality.PowerNetClassifier.IsGround(net);

    public static bool IsNoConnect(string net) => net.Equals("NC", StringComparison.Ordinal);

    /// <summary>
    /// Signal excludes the listed named nets as well as no-connect, rail and ground nets.
    /// </summary>
    public static bool IsSignal(string net)
        => !IsNoConnect(net) && !IsPositiveRail(net) && !IsGround(net)
           && net != "+3V3_ARD" && net != "VIN" && net != "IOREF" && net != "AREF" && net != "RESET";

    /// <summary>Parse +3V3, +5V, +2V5 style rail names into volts; null for unknown.</summary>
    public static double? RailVoltage(string net)
    {
        string s = net.TrimStart('+');
        int vIdx = s.IndexOf('V', StringComparison.OrdinalIgnoreCase);
        // Index 0 or -1 means no digits come before the first V, so "VIN" or "GND" yield null.
        if (vIdx <= 0)
        {
            return null;
        }
        string whole = s[..vIdx];
        string frac = s[(vIdx + 1)..];
        if (!int.TryParse(whole, NumberStyles.Integer, CultureInfo.InvariantCulture, out int w))
        {
            return null;
        }
        if (frac.Length == 0)
        {
            return w;
        }
        // Digits after the V form the fraction, so "3V3" gives 3 + 3/10 = 3.3; a suffix that does
        // not parse keeps only the whole part.
        return int.TryParse(frac, NumberStyles.Integer, CultureInfo.InvariantCulture, out int f)
            ? w + f / Math.Pow(10, frac.Length)
            : w;
    }
}
