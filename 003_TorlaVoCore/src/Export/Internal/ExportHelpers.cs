using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TorlaVo.Core.Export.Internal;

/// <summary>Shared helpers that are internal to the Export namespace.</summary>
internal static partial class ExportHelpers
{
    /// <summary>
    /// Quotes a field value according to RFC 4180: wraps it in double-quotes and escapes any
    /// embedded double-quote characters by doubling them. Returns the value unchanged when no
    /// escaping is needed (no commas, quotes, or line breaks).
    /// </summary>
    internal static string CsvEscape(string value)
    {
        // An empty field is returned unquoted. A null value throws.
        if (value.Length == 0)
        {
            return value;
        }

        var needsQuoting = value.Contains(',') || value.Contains('"')
                                               || value.Contains('\n') || value.Contains('\r');

        return needsQuoting ? "\"" + value.Replace("\"", "\"\"") + '"' : value;
    }

    [GeneratedRegex(@"^([A-Za-z_]*)(\d*)$", RegexOptions.Compiled)]
    private static partial Regex RefDesRegex();

    /// <summary>
    /// Parses a schematic reference designator into its alphabetic prefix and numeric suffix.
    /// E.g. 'C14' → ('C', 14), 'R1' → ('R', 1).  Components with no numeric suffix get 0.
    /// </summary>
    internal static (string prefix, int number) ParseRefDes(string refdes)
    {
        // The whole string must be letters or underscores followed by digits. "U1A" fails and
        // comes back as ("U1A", 0); "12" gives ("", 12).
        Match m = RefDesRegex().Match(refdes);

        if (!m.Success)
        {
            return (refdes, 0);
        }

        var prefix = m.Groups[1].Value;
        // A suffix beyond int range makes int.Parse throw OverflowException.
        var number = m.Groups[2].Value.Length > 0
            ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)
            : 0;

        return (prefix, number);
    }
}

/// <summary>
/// Comparer that sorts reference designators by alphabetic prefix then ascending numeric suffix,
/// matching the convention used in schematic capture and procurement BOMs.
/// </summary>
internal sealed class ReferenceDesignatorComparer : System.Collections.Generic.IComparer<string>
{
    internal static readonly ReferenceDesignatorComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        // Null sorts before any designator.
        if (x is null)
        {
            return -1;
        }

        if (y is null)
        {
            return 1;
        }

        var (prefixX, numberX) = ExportHelpers.ParseRefDes(x);
        var (prefixY, numberY) = ExportHelpers.ParseRefDes(y);

        // Prefixes compare case-insensitively and suffixes numerically. So "R2" sorts before
        // "R10", while "r1", "R1" and "R01" compare equal.
        var prefixCmp = string.Compare(prefixX, prefixY, StringComparison.OrdinalIgnoreCase);

        return prefixCmp != 0 ? prefixCmp : numberX.CompareTo(numberY);
    }
}
