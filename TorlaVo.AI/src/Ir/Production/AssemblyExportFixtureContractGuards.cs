/*
 * Validation helpers for fixture inputs require text to be non-null, trimmed and free of control
 * characters, and references to also be comma-free. Rotations must survive a round trip through a
 * fixed six-decimal invariant format. The Freeze methods validate a list, sort it ordinally,
 * reject duplicates and wrap the sorted copy in a read-only collection, so the output order does
 * not depend on the input order.
 */
namespace TorlaVo.AI.Ir.Production;

internal static class AssemblyExportFixtureContractGuards
{
    internal static string RequireText(string value, string parameterName, bool allowEmpty = false)
    {
        ArgumentNullException.ThrowIfNull(value);
        // allowEmpty relaxes only the length check: a whitespace-only value such as " " still
        // fails, because trimming changes it.
        if ((!allowEmpty && value.Length == 0) ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            value.Any(char.IsControl))
        {
            throw new ArgumentException("Fixture text must be trimmed and control-free.", parameterName);
        }

        return value;
    }

    internal static string RequireReference(string value, string parameterName)
    {
        value = RequireText(value, parameterName);
        if (value.Contains(','))
        {
            throw new ArgumentException("Fixture references cannot contain commas.", parameterName);
        }

        return value;
    }

    internal static IReadOnlyList<string> FreezeTokens(
        IReadOnlyList<string> values,
        string parameterName,
        StringComparer uniquenessComparer)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Sorting is ordinal, but duplicates are judged by the caller's comparer, so with
        // OrdinalIgnoreCase the list "A", "a" is rejected.
        var frozen = values.Select(value => RequireText(value, parameterName)).OrderBy(value => value, StringComparer.Ordinal).ToArray();
        if (frozen.Distinct(uniquenessComparer).Count() != frozen.Length)
        {
            throw new ArgumentException("Fixture tokens must be unique.", parameterName);
        }

        return new System.Collections.ObjectModel.ReadOnlyCollection<string>(frozen);
    }

    internal static IReadOnlyList<T> FreezeSet<T>(
        IReadOnlyList<T> values,
        Func<T, string> keySelector,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Nulls are rejected before sorting, so the key selector is never called with a null
        // element.
        if (values.Any(value => value is null))
        {
            throw new ArgumentException("Fixture sets cannot contain null values.", parameterName);
        }

        var frozen = values.OrderBy(keySelector, StringComparer.Ordinal).ToArray();
        if (frozen.Select(keySelector).Distinct(StringComparer.Ordinal).Count() != frozen.Length)
        {
            throw new ArgumentException("Fixture set keys must be unique.", parameterName);
        }

        return new System.Collections.ObjectModel.ReadOnlyCollection<T>(frozen);
    }

    internal static string RequireCanonicalPnpRotation(string value)
    {
        value = RequireText(value, nameof(value));
        // The value must equal its own re-formatting: "90" passes, while "90.0", "1e2" and
        // "0.1234567" parse but re-format as "90", "100" and "0.123457" and are rejected. "360"
        // fails the range check, and "-0" passes the range check but its bits equal long.MinValue,
        // the negative-zero pattern, so it is rejected too.
        if (!double.TryParse(
                value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed) ||
            !double.IsFinite(parsed) ||
            parsed < 0 ||
            parsed >= 360 ||
            BitConverter.DoubleToInt64Bits(parsed) == long.MinValue ||
            !string.Equals(value, parsed.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Rotation must use the normalized canonical six-decimal PnP spelling.",
                nameof(value));
        }

        return value;
    }
}
