/*
 * Validates contract inputs and turns lists into sorted, read-only snapshots. RequireText is the
 * base text check, and RequireCanonicalPositiveDecimal and FreezeTokens build on it. The Freeze
 * methods order items by an ordinal string key, reject duplicate keys and, if asked, reject an
 * empty result, then wrap a new array. Every failure throws ArgumentException naming the given
 * parameter.
 */
using System.Collections.ObjectModel;
using System.Globalization;

namespace TorlaVo.AI.Ir.Routing;

internal static class QualifiedRoutingContractGuards
{
    internal static string RequireText(string value, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(value);
        // A value equal to its own Trim has no leading or trailing whitespace, so " a" and "a "
        // fail, as does an empty string.
        if (value.Length == 0
            || !string.Equals(value, value.Trim(), StringComparison.Ordinal)
            || value.Any(char.IsControl))
            throw new ArgumentException("Contract text must be non-empty, trimmed, and control-free.", parameterName);
        return value;
    }

    internal static string RequireCanonicalPositiveDecimal(string value, string parameterName)
    {
        value = RequireText(value, parameterName);
        // The parsed value must format back under G29 to exactly the input text. For example,
        // "1.5" passes, but "1.50", "+1.5", ".5" and "1.5E0" fail because each formats back as
        // "1.5" or "0.5". Zero and negative values fail as well.
        if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            || parsed <= decimal.Zero
            || !string.Equals(parsed.ToString("G29", CultureInfo.InvariantCulture), value, StringComparison.Ordinal))
            throw new ArgumentException("Electrical limit must be a canonical positive decimal.", parameterName);
        return value;
    }

    internal static IReadOnlyList<T> FreezeSet<T>(
        IReadOnlyList<T> values,
        Func<T, string> keySelector,
        string parameterName,
        bool requireNonEmpty)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(keySelector);
        if (values.Any(v => v is null))
            throw new ArgumentException("Canonical sets cannot contain null values.", parameterName);
        // ToArray copies the ordered items, so later changes to the caller's list don't reach the
        // returned collection.
        var snapshot = values.OrderBy(keySelector, StringComparer.Ordinal).ToArray();
        if (requireNonEmpty && snapshot.Length == 0)
            throw new ArgumentException("Canonical set cannot be empty.", parameterName);
        // Duplicate keys shrink the distinct count. Two items both keyed "a" give 1 against 2 and
        // throw.
        if (snapshot.Select(keySelector).Distinct(StringComparer.Ordinal).Count() != snapshot.Length)
            throw new ArgumentException("Canonical set keys must be unique.", parameterName);
        return new ReadOnlyCollection<T>(snapshot);
    }

    internal static IReadOnlyList<T> FreezeValueSet<T>(
        IReadOnlyList<T> values,
        Func<T, string> keySelector,
        string parameterName,
        bool requireNonEmpty)
        where T : struct
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(keySelector);
        // Null items are not checked here because struct values cannot be null.
        var snapshot = values.OrderBy(keySelector, StringComparer.Ordinal).ToArray();
        if (requireNonEmpty && snapshot.Length == 0)
            throw new ArgumentException("Canonical set cannot be empty.", parameterName);
        if (snapshot.Select(keySelector).Distinct(StringComparer.Ordinal).Count() != snapshot.Length)
            throw new ArgumentException("Canonical set keys must be unique.", parameterName);
        return new ReadOnlyCollection<T>(snapshot);
    }

    internal static IReadOnlyList<string> FreezeTokens(
        IReadOnlyList<string> values,
        string parameterName,
        bool requireNonEmpty)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Each token is checked by RequireText during this pass, so a bad token throws before the
        // uniqueness check runs.
        var snapshot = values.Select(v => RequireText(v, parameterName)).OrderBy(v => v, StringComparer.Ordinal).ToArray();
        if (requireNonEmpty && snapshot.Length == 0)
            throw new ArgumentException("Canonical token set cannot be empty.", parameterName);
        if (snapshot.Distinct(StringComparer.Ordinal).Count() != snapshot.Length)
            throw new ArgumentException("Canonical tokens must be unique.", parameterName);
        return new ReadOnlyCollection<string>(snapshot);
    }
}
