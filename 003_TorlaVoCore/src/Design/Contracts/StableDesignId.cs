using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>
/// Durable identity of one design object, written "kind:value" (for example "part:3f2a..."):
/// the kind names what the object is, the value is derived (<see cref="StableIdDerivation"/>).
/// The default value is unknown.
/// </summary>
[JsonConverter(typeof(DesignTokenJsonConverter<StableDesignId>))]
public readonly struct StableDesignId : IEquatable<StableDesignId>, IComparable<StableDesignId>, IDesignToken<StableDesignId>
{
    private readonly string? _text;

    private StableDesignId(string text) => _text = text;

    public bool IsKnown => _text is not null;

    /// <summary>Object kind before the colon; empty for the unknown id.</summary>
    public string Kind => _text is null ? string.Empty : _text[.._text.IndexOf(':')];

    /// <summary>Object value after the colon; empty for the unknown id.</summary>
    public string Value => _text is null ? string.Empty : _text[(_text.IndexOf(':') + 1)..];

    /// <summary>The id a binding is registered under: the id itself.</summary>
    public StableDesignId LogicalKey => this;

    /// <exception cref="FormatException">Thrown unless the text is a lowercase kind, a colon and a lowercase value.</exception>
    public static StableDesignId Parse(string text) =>
        IsValid(text) ? new StableDesignId(text) : throw new FormatException($"'{text}' is not a stable design id.");

    static StableDesignId IDesignToken<StableDesignId>.ParseToken(string text) => Parse(text);

    private static bool IsValid(string? text)
    {
        var colon = text?.IndexOf(':') ?? -1;
        if (colon <= 0 || colon == text!.Length - 1 || !char.IsAsciiLetterLower(text[0])) return false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (i != colon && !char.IsAsciiLetterLower(c) && !char.IsAsciiDigit(c) && c != '-') return false;
        }
        return true;
    }

    public bool Equals(StableDesignId other) => string.Equals(_text, other._text, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is StableDesignId other && Equals(other);

    public override int GetHashCode() => _text is null ? 0 : StringComparer.Ordinal.GetHashCode(_text);

    public int CompareTo(StableDesignId other) => string.CompareOrdinal(_text, other._text);

    public override string ToString() => _text ?? string.Empty;

    public static bool operator ==(StableDesignId left, StableDesignId right) => left.Equals(right);

    public static bool operator !=(StableDesignId left, StableDesignId right) => !left.Equals(right);
}

/// <summary>Identity of one design package; the default (empty GUID) is unknown.</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<PackageId>))]
public readonly record struct PackageId(Guid Value) : IDesignToken<PackageId>
{
    public bool IsKnown => Value != Guid.Empty;

    public static PackageId Parse(string text) => new(Guid.ParseExact(text, "D"));

    static PackageId IDesignToken<PackageId>.ParseToken(string text) => Parse(text);

    public override string ToString() => Value.ToString("D");
}

/// <summary>Caller-chosen key that, with package, kind and scope, derives one stable id.</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<CreationKey>))]
public readonly record struct CreationKey : IDesignToken<CreationKey>
{
    public CreationKey(string value) => Value = ContractPrimitives.RequireText(value, nameof(value));

    public string Value { get; }

    public bool IsKnown => Value is not null;

    static CreationKey IDesignToken<CreationKey>.ParseToken(string text) =>
        string.IsNullOrWhiteSpace(text) ? throw new FormatException("A creation key cannot be empty.") : new(text);

    public override string ToString() => Value ?? string.Empty;
}

/// <summary>
/// Where an identity is created: directly in its package, or under a parent object. Two objects
/// with the same kind and key under different scopes get different ids.
/// </summary>
public readonly record struct IdentityScope
{
    private IdentityScope(string kind, PackageId? packageId, StableDesignId? parentId)
    {
        Kind = kind;
        PackageId = packageId;
        ParentId = parentId;
    }

    /// <summary>"package" or "parent".</summary>
    public string Kind { get; }

    public PackageId? PackageId { get; }

    public StableDesignId? ParentId { get; }

    public static IdentityScope ForPackage(PackageId packageId) =>
        packageId.IsKnown ? new("package", packageId, null) : throw new ArgumentException("Package ID must be known.", nameof(packageId));

    public static IdentityScope ForParent(StableDesignId parentId) =>
        parentId.IsKnown ? new("parent", null, parentId) : throw new ArgumentException("Parent ID must be known.", nameof(parentId));

    public override string ToString() => Kind + ":" + (Kind == "package" ? PackageId.ToString() : ParentId.ToString());
}

/// <summary>Derives stable ids from package, kind, scope and creation key.</summary>
public static class StableIdDerivation
{
    /// <summary>
    /// The id is the kind, a colon and the first 32 hex digits of the SHA-256 of the canonical JSON
    /// of package, kind, scope and key, so the same inputs always give the same id.
    /// </summary>
    public static StableDesignId Derive(PackageId packageId, string kind, IdentityScope scope, CreationKey key)
    {
        if (!packageId.IsKnown) throw new ArgumentException("Package ID must be known.", nameof(packageId));
        if (!key.IsKnown) throw new ArgumentException("Creation key must be known.", nameof(key));
        var digest = CanonicalDesignJson.ComputeHash(new
        {
            packageId = packageId.ToString(),
            kind = ContractPrimitives.RequireText(kind, nameof(kind)),
            scope = scope.ToString(),
            creationKey = key.Value
        });
        return StableDesignId.Parse(kind + ":" + digest.ToString()["sha256:".Length..][..32]);
    }
}
