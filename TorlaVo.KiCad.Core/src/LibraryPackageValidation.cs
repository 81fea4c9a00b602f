using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Shared checks for component packages: digests, project-relative paths, and the package record
/// itself against the revision it was requested for.
/// </summary>
internal static class LibraryPackageValidation
{
    internal const long MaximumAssetBytes = 64L * 1024 * 1024;
    internal const int MaximumAssets = 256;
    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web) { RespectRequiredConstructorParameters = true, MaxDepth = 32 };

    /// <summary>
    /// Exactly 64 lowercase hex characters, the form every SHA-256 and content key takes.
    /// </summary>
    internal static bool Digest(string? value) => value?.Length == 64 && value.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// A relative path with '/' separators whose segments are all plain names: no root, drive,
    /// backslash, empty, "." or ".." segment, control character, or segment ending in a dot or
    /// space (which Windows would silently drop).
    /// </summary>
    internal static bool SafeRelativePath(string? value) =>
        !string.IsNullOrEmpty(value) && value.Length <= 260 && !value.Any(static c => char.IsControl(c) || c is '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|') &&
        value.Split('/').All(static segment => segment.Length > 0 && segment is not ("." or "..") && !segment.EndsWith('.') && !segment.EndsWith(' '));

    /// <summary>
    /// Checks a package against the revision it was asked for and returns a copy whose asset list
    /// is read-only. A null expectedContentKey accepts any well-formed key. The manifest text must
    /// hash to ManifestSha256 and name the same revision, content key, validator and fingerprint.
    /// </summary>
    internal static LibraryPlacementPackage Normalize(LibraryPlacementPackage package, LibraryContext context, Guid componentId, Guid revisionId, string? expectedContentKey = null)
    {
        if (package is null || context is null || componentId == Guid.Empty || revisionId == Guid.Empty || package.ComponentId != componentId || package.RevisionId != revisionId ||
            !Digest(package.ContentKey) || expectedContentKey is not null && package.ContentKey != expectedContentKey || package.MaterializationId == Guid.Empty ||
            string.IsNullOrWhiteSpace(package.ValidatorVersion) || package.ValidatorVersion.Length > 80 || !Digest(package.EngineeringFingerprint) || !Digest(package.ManifestSha256) ||
            package.ManifestJson is null || package.ClipboardMetadataJson is null || string.IsNullOrWhiteSpace(package.LibraryAlias) || package.LibraryAlias.Length > 128 ||
            !SafeRelativePath(package.SymbolLibraryPath) || !SafeRelativePath(package.FootprintLibraryPath) || package.Assets is null || package.Assets.Count > MaximumAssets)
            throw Invalid();
        foreach (var asset in package.Assets)
            if (asset is null || asset.AssetId == Guid.Empty || string.IsNullOrWhiteSpace(asset.Role) || !SafeRelativePath(asset.ProjectRelativePath) || asset.SizeBytes is < 0 or > MaximumAssetBytes || !Digest(asset.PlainSha256))
                throw Invalid();
        // Asset ids and target paths are unique, so one download can never stand for another.
        if (package.Assets.Select(static asset => asset.AssetId).Distinct().Count() != package.Assets.Count ||
            package.Assets.Select(static asset => asset.ProjectRelativePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != package.Assets.Count)
            throw Invalid();
        var manifest = ReadManifest(package);
        if (manifest.ComponentId != package.ComponentId || manifest.RevisionId != package.RevisionId || manifest.ContentKey != package.ContentKey ||
            manifest.ValidatorVersion != package.ValidatorVersion || manifest.EngineeringFingerprint != package.EngineeringFingerprint)
            throw Invalid();
        // The package is bound to the library context it was read in.
        return package with { Assets = Array.AsReadOnly(package.Assets.ToArray()), AccountId = context.AccountId, OrganizationId = context.OrganizationId, ProjectId = context.ProjectId };
    }

    /// <summary>
    /// Parses the manifest only after its exact UTF-8 bytes hash to ManifestSha256.
    /// </summary>
    internal static LibraryPackageManifest ReadManifest(LibraryPlacementPackage package)
    {
        var bytes = Encoding.UTF8.GetBytes(package.ManifestJson);
        if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != package.ManifestSha256) throw Invalid();
        try { return JsonSerializer.Deserialize<LibraryPackageManifest>(bytes, ManifestJson) ?? throw Invalid(); }
        catch (JsonException) { throw Invalid(); }
    }

    internal static PluginException Invalid() => new("TorlaVoWeb returned an invalid or mismatched component package.", null, "library_package_invalid");
}
