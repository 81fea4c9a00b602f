namespace TorlaVo.Core.Model;

/// <summary>
/// Board units: 1 internal unit is 1 nm, one million to the millimetre.
/// </summary>
public static class PcbMetric
{
    public const long OneMillimetreNm = 1_000_000;

    /// <summary>Millimetres as whole nanometres, rounded to the nearest.</summary>
    public static long MillimetresToNm(double millimetres) => (long)Math.Round(millimetres * OneMillimetreNm, MidpointRounding.AwayFromZero);

    public static double NmToMillimetres(long nanometres) => nanometres / (double)OneMillimetreNm;
}
