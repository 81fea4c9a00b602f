/*
 * Validates values for support-cluster placement contracts and throws ArgumentException on any
 * breach. Text must be non-empty, already trimmed and free of control characters. Sets and token
 * lists are sorted ordinally, checked for unique keys and wrapped read-only. Rotation text must
 * parse to a degree in [0, 360) and exactly match the KiCad angle formatter's output.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using TorlaVo.Core.IO;

namespace TorlaVo.AI.Ir.Placement;

internal static class SupportClusterContractGuards
{
    internal static string RequireText(string value, string parameterName)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Comparing against Trim() rejects leading or trailing whitespace instead of removing it,
        // so " R1" fails while "R1" passes.
        if (value.Length == 0 ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            value.Any(char.IsControl))
        {
            throw new ArgumentException("Contract text must be non-empty, trimmed, and control-free.", parameterName);
        }

        return value;
    }

    internal static string? OptionalText(string? value, string parameterName)
    {
        return value is null ? null : RequireText(value, parameterName);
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
        if (values.Any(value => value is null))
        {
            throw new ArgumentException("Canonical contract sets cannot contain null values.", parameterName);
        }

        // Ordinal sorting by key gives the same order whatever the input order or culture. The new
        // array is not affected by later changes to the caller's list.
        var snapshot = values.OrderBy(keySelector, StringComparer.Ordinal).ToArray();
        if (requireNonEmpty && snapshot.Length == 0)
        {
            throw new ArgumentException("Canonical contract set cannot be empty.", parameterName);
        }
        // Uniqueness is judged by key, not reference, so two distinct objects whose selector
        // returns the same string are rejected.
        if (snapshot.Select(keySelector).Distinct(StringComparer.Ordinal).Count() != snapshot.Length)
        {
            throw new ArgumentException("Canonical contract set keys must be unique.", parameterName);
        }

        return new ReadOnlyCollection<T>(snapshot);
    }

    internal static IReadOnlyList<string> FreezeTokens(IReadOnlyList<string>? values, string parameterName)
    {
        // A null list is treated as empty, and one invalid token makes the whole call fail.
        var snapshot = (values ?? Array.Empty<string>())
            .Select(value => RequireText(value, parameterName))
            .OrderBy(value => value, StringComparer.Ordinal)
            .ToArray();
        if (snapshot.Distinct(StringComparer.Ordinal).Count() != snapshot.Length)
        {
            throw new ArgumentException("Canonical contract tokens must be unique.", parameterName);
        }

        return new ReadOnlyCollection<string>(snapshot);
    }

    internal static string RequireCanonicalRotation(string value)
    {
        value = RequireText(value, nameof(value));
        // The bit test matches negative zero, which passes the < 0 check and so has to be rejected
        // separately.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var rotation) ||
            !double.IsFinite(rotation) ||
            rotation is < 0d or >= 360d ||
            BitConverter.DoubleToInt64Bits(rotation) == long.MinValue)
        {
            throw new ArgumentException("Rotation must be a finite normalized degree value in [0, 360).", nameof(value));
        }
        // Text that parses to a valid angle but is spelled differently from the formatter's output
        // is rejected, so each angle has exactly one accepted spelling.
        if (!string.Equals(value, KiCadAngleText.Format(rotation), StringComparison.Ordinal))
        {
            throw new ArgumentException("Rotation must use normalized canonical KiCad G10 text.", nameof(value));
        }

        return value;
    }
}
