namespace TorlaVo.Core.Design.Contracts;

/// <summary>Shared argument rules of the design contract records.</summary>
public static class ContractPrimitives
{
    /// <exception cref="ArgumentException">Thrown for null, empty or whitespace-only text.</exception>
    public static string RequireText(string? value, string parameterName) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException("A non-empty value is required.", parameterName)
            : value;

    /// <summary>Null, empty and whitespace-only text all become null.</summary>
    public static string? OptionalText(string? value, string parameterName) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>Copies the items into a read-only list; null gives an empty list.</summary>
    public static IReadOnlyList<T> Freeze<T>(IEnumerable<T>? items) =>
        items is null ? Array.Empty<T>() : Array.AsReadOnly(items.ToArray());
}
