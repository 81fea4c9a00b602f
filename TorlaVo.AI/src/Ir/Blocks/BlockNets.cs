/*
 * Formats supply voltages and resistances into net names and value labels, using invariant culture
 * so the output does not depend on the machine's locale.
 */
using System.Globalization;

namespace TorlaVo.AI.Ir.Blocks;

internal static class BlockNets
{
    /// <summary>Maps a supply voltage to a conventional power net name.</summary>
    public static string PowerNetName(double v)
    {
        if (Math.Abs(v - 5.0) < 1e-9) return "+5V";
        if (Math.Abs(v - 3.3) < 1e-9) return "+3V3";
        // Other voltages keep at most one decimal, so 12 gives "+12V" and 1.8 gives "+1.8V".
        return "+" + v.ToString("0.#", CultureInfo.InvariantCulture) + "V";
    }

    public static string FormatOhms(double ohms)
    {
        if (ohms < 1000) return ((long)Math.Round(ohms)).ToString(CultureInfo.InvariantCulture);
        // From 1000 up the value is shown in kilohms, so 4700 gives "4.7k" and 10000 gives "10k".
        return (ohms / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k";
    }
}
