/*
 * Serialized form of a creation scope, checked on construction: kind "package" must carry only a
 * known package id, and kind "parent" only a known parent id. The factories build each form, and
 * the implicit conversion turns a stored scope into an IdentityScope using whichever id the kind
 * selects.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>Stored form of an <see cref="IdentityScope"/>: "package" with a package id, or "parent" with a parent id.</summary>
public sealed record IdentityCreationScope : ExtensibleDesignRecord
{
    [JsonConstructor]
    public IdentityCreationScope(
        string kind,
        PackageId? packageId = null,
        StableDesignId? parentId = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // Exactly the id that the kind names must be present and known.
        var valid = kind switch
        {
            "package" => packageId is { IsKnown: true } && parentId is null,
            "parent" => parentId is { IsKnown: true } && packageId is null,
            _ => false
        };
        // Matching is exact and case-sensitive, so kind "Package" fails, and so does kind
        // "package" with a parent id also set.
        if (!valid) throw new ArgumentException("A creation scope is a known package or a known parent.", nameof(kind));
        Kind = kind;
        PackageId = packageId;
        ParentId = parentId;
    }

    public string Kind { get; }

    public PackageId? PackageId { get; }

    public StableDesignId? ParentId { get; }

    public static IdentityCreationScope ForPackage(PackageId packageId) => new("package", packageId);

    /// <summary>
    /// The named argument skips packageId, which is the second parameter.
    /// </summary>
    public static IdentityCreationScope ForParent(StableDesignId parentId) => new("parent", parentId: parentId);

    public static implicit operator IdentityScope(IdentityCreationScope scope) =>
        scope.Kind == "package"
            ? IdentityScope.ForPackage(scope.PackageId.GetValueOrDefault())
            : IdentityScope.ForParent(scope.ParentId.GetValueOrDefault());
}
