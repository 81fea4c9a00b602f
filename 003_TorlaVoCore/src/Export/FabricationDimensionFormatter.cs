using System.Globalization;

namespace TorlaVo.Core.Export;

/// <summary>Which axis an orthogonal dimension measures (KiCad orientation 0 and 1).</summary>
public enum FabricationDimensionOrientation
{
    Horizontal,
    Vertical
}

/// <summary>A dimension's shown text as KiCad would write it, with a dot and with a comma as decimal separator.</summary>
public sealed record FabricationDimensionFormattedText(string DotDecimal, string CommaDecimal);

/// <summary>Formats a measured length as a KiCad dimension label.</summary>
public static class FabricationDimensionFormatter
{
    /// <summary>
    /// The value in <paramref name="units"/> rounded half away from zero to the precision's digits
    /// (precisions 0 to 5 are digits; 6 to 9 are KiCad's unit-dependent ones: two to five digits
    /// in millimetres, one more in inches, two fewer in mils), trailing zeroes and a bare decimal
    /// separator dropped when suppressed, the unit appended bare (" mm") or wrapped (" (mm)") as
    /// the format asks, between the prefix and the suffix.
    /// </summary>
    public static FabricationDimensionFormattedText Format(
        long measuredValueNm,
        DimensionUnits units,
        int precision,
        bool suppressZeroes,
        DimensionUnitsFormat unitsFormat,
        string prefix,
        string suffix)
    {
        int digits = precision switch
        {
            < 0 => 0,
            <= 5 => precision,
            _ => units switch
            {
                DimensionUnits.Inches => Math.Min(precision - 3, 6),
                DimensionUnits.Mils => Math.Max(precision - 6, 0),
                _ => Math.Min(precision - 4, 5),
            },
        };
        decimal value = units switch
        {
            DimensionUnits.Inches => measuredValueNm / 25_400_000m,
            DimensionUnits.Mils => measuredValueNm / 25_400m,
            _ => measuredValueNm / 1_000_000m,
        };
        string number = Math.Round(value, digits, MidpointRounding.AwayFromZero)
            .ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        if (suppressZeroes && number.Contains('.'))
            number = number.TrimEnd('0').TrimEnd('.');
        string unit = units switch
        {
            DimensionUnits.Inches => "in",
            DimensionUnits.Mils => "mils",
            _ => "mm",
        };
        string suffixText = unitsFormat switch
        {
            DimensionUnitsFormat.BareSuffix => " " + unit,
            DimensionUnitsFormat.WrapSuffix => " (" + unit + ")",
            _ => "",
        };
        return new FabricationDimensionFormattedText(
            prefix + number + suffixText + suffix,
            prefix + number.Replace('.', ',') + suffixText + suffix);
    }
}
