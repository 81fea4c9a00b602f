/*
 * Classifies net names as ground or positive rail, and part values as not-populated, using
 * case-insensitive, culture-invariant generated regexes and a word set. A rail name must match the
 * local pattern or PowerNetClassifier.IsPositiveRail, and it must not end in a control or sensing
 * suffix. Null or empty input is never ground, rail or not-populated.
 */
using System.Text.RegularExpressions;

namespace TorlaVo.Core.DesignQuality.Motifs.IcSupply;

internal static partial class IcSupplyNames
{
    /// <summary>接地 net 名の判定。AGND / DGND / PGND などの接頭辞付きの名前と、
    /// EARTH / PE / FG / SHIELD / CHASSIS などの別名も含む。</summary>
    [GeneratedRegex(
        @"^(P|S|A|D|C|G|E|LS-|ISO)?GND[A-Z0-9_]*$|^GROUND[A-Z0-9_]*$|^VSS[A-Z0-9_]*$|^0V?$" +
        @"|^RTN[A-Z0-9_]*$|^RETURN$" +
        @"|^EARTH[A-Z0-9_]*$|^PE$|^FG$" +
        @"|^SHIELD[A-Z0-9_]*$|^CHASSIS[A-Z0-9_]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GroundPattern();

    // 正電源 rail 名: '+' 始まり、5V / P3V3 形式、VDD / VCC / VIN などの接頭辞。
    [GeneratedRegex(
        @"^\+|^P?\d+V\d*[A-Z0-9_]*$" +
        @"|^V(DD|CC|IO|SYS|BAT|BUS|IN|REG|SUPPLY|DDA|DDIO|CORE)[A-Z0-9_]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RailPattern();

    // 電源名に見えても制御・監視信号の suffix を持つものは rail から外す。
    [GeneratedRegex("(_EN|_SENSE|_DET|_DETECT|_MON|_ADC|_FB|_OK|_PG)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExcludedRailSuffix();

    public static bool IsGroundName(string name) =>
        !string.IsNullOrEmpty(name) && GroundPattern().IsMatch(name);

    /// <summary>
    /// The suffix check runs after both rail tests, so VCC_EN matches the VCC prefix but ends in
    /// _EN and is rejected.
    /// </summary>
    public static bool IsRailName(string name) =>
        !string.IsNullOrEmpty(name)
        && (RailPattern().IsMatch(name) || PowerNetClassifier.IsPositiveRail(name))
        && !ExcludedRailSuffix().IsMatch(name);

    // 未実装 (DNP など) を示す値。前後の空白・句読点を除いてから大文字小文字を区別せずに比較する。
    private static readonly HashSet<string> NotPopulatedWords =
        new(new[] { "DNP", "DNF", "DNI", "NF", "NP", "NM", "NC", "N.C.", "N/A", "NA", "N/S", "OPEN" }.Select(TrimDecoration),
            StringComparer.OrdinalIgnoreCase);

    public static bool IsNotPopulatedValue(string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        // The stored words were trimmed the same way, so N.C. is kept as N.C, and a value such as
        // (N.C.) trims to N.C and matches.
        var t = TrimDecoration(value);
        // A value made only of spaces or punctuation trims to empty and is rejected.
        return t.Length > 0 && NotPopulatedWords.Contains(t);
    }

    /// <summary>前後の空白・句読点を取り除く。</summary>
    private static string TrimDecoration(string value)
    {
        int s = 0, e = value.Length;
        while (s < e && IsDecoration(value[s])) s++;
        while (e > s && IsDecoration(value[e - 1])) e--;
        return value[s..e];
    }

    private static bool IsDecoration(char c) => char.IsWhiteSpace(c) || char.IsPunctuation(c);
}
