using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// A component package whose downloaded assets matched their declared sizes and hashes, with its
/// manifest, clipboard metadata and parsed symbol and footprint.
/// </summary>
public sealed class VerifiedLibraryPackage
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { RespectRequiredConstructorParameters = true, MaxDepth = 32 };

    public LibraryPlacementPackage Package { get; }
    public LibraryPackageManifest Manifest { get; }
    public LibraryClipboardMetadata Metadata { get; }
    /// <summary>The single top-level symbol of the package's symbol library.</summary>
    internal LibraryCadNode Symbol { get; }
    /// <summary>The footprint, or null for a non-physical component that ships none.</summary>
    internal LibraryCadNode? Footprint { get; }
    /// <summary>The KiCad text of the package's symbol definition, as verified.</summary>
    public string SymbolDefinitionText => Symbol.Raw;
    /// <summary>The KiCad text of the package's footprint (.kicad_mod), or null when it ships none.</summary>
    public string? FootprintDefinitionText => Footprint?.Raw;
    /// <summary>The verified bytes of every asset, by asset id, for installation.</summary>
    internal IReadOnlyDictionary<Guid, byte[]> AssetContent { get; }

    private VerifiedLibraryPackage(LibraryPlacementPackage package, LibraryPackageManifest manifest, LibraryClipboardMetadata metadata, LibraryCadNode symbol, LibraryCadNode? footprint, IReadOnlyDictionary<Guid, byte[]> assetContent)
    {
        AssetContent = assetContent;
        Package = package;
        Manifest = manifest;
        Metadata = metadata;
        Symbol = symbol;
        Footprint = footprint;
    }

    /// <summary>
    /// Verifies the content of every declared asset (by asset id) against its size and SHA-256, then
    /// reads the symbol library at SymbolLibraryPath and the one footprint under
    /// FootprintLibraryPath. Any missing, extra or altered byte fails the whole package.
    /// </summary>
    public static VerifiedLibraryPackage Verify(LibraryPlacementPackage package, IReadOnlyDictionary<Guid, byte[]> assets)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(assets);
        var manifest = LibraryPackageValidation.ReadManifest(package);
        if (package.Assets.Count != assets.Count) throw LibraryPackageValidation.Invalid();
        foreach (var asset in package.Assets)
            if (!assets.TryGetValue(asset.AssetId, out var bytes) || bytes.LongLength != asset.SizeBytes || Convert.ToHexStringLower(SHA256.HashData(bytes)) != asset.PlainSha256)
                throw LibraryPackageValidation.Invalid();
        LibraryClipboardMetadata metadata;
        try { metadata = JsonSerializer.Deserialize<LibraryClipboardMetadata>(package.ClipboardMetadataJson, Json) ?? throw LibraryPackageValidation.Invalid(); }
        catch (JsonException) { throw LibraryPackageValidation.Invalid(); }
        var symbolAsset = package.Assets.SingleOrDefault(asset => asset.ProjectRelativePath == package.SymbolLibraryPath) ?? throw LibraryPackageValidation.Invalid();
        var library = LibraryCadSyntax.Parse(LibraryCadSyntax.Decode(assets[symbolAsset.AssetId]), "kicad_symbol_lib");
        var symbols = library.Named("symbol").ToArray();
        if (symbols.Length != 1) throw LibraryPackageValidation.Invalid();
        var footprints = package.Assets.Where(asset => asset.ProjectRelativePath.StartsWith(package.FootprintLibraryPath + "/", StringComparison.Ordinal) && asset.ProjectRelativePath.EndsWith(".kicad_mod", StringComparison.Ordinal)).ToArray();
        // A physical part needs exactly one footprint; a non-physical one may ship none.
        if (footprints.Length > 1 || footprints.Length == 0 && !manifest.NonPhysical) throw LibraryPackageValidation.Invalid();
        var footprint = footprints.Length == 0 ? null : LibraryCadSyntax.Parse(LibraryCadSyntax.Decode(assets[footprints[0].AssetId]), "footprint");
        return new(package with { Assets = Array.AsReadOnly(package.Assets.ToArray()) }, manifest, metadata, symbols[0], footprint, package.Assets.ToDictionary(static asset => asset.AssetId, asset => assets[asset.AssetId].ToArray()).AsReadOnly());
    }
}
