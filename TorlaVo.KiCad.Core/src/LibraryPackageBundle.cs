/*
 * Declares three immutable positional records that carry package data as plain values, with
 * member-wise value equality and no validation of their own.
 */
namespace TorlaVo.KiCad.Core;

public sealed record LibraryPackageManifestAsset(
    string Role,
    string Path,
    string ContentType,
    long SizeBytes,
    string PlainSha256,
    string SourceSha256);

/// <summary>
/// Symbol and footprint fields are separate, so each may name a different source component and
/// revision.
/// </summary>
public sealed record LibraryPackageCadSelection(
    Guid SymbolSourceComponentId,
    Guid SymbolSourceRevisionId,
    string SymbolSourceContentKey,
    Guid FootprintSourceComponentId,
    Guid FootprintSourceRevisionId,
    string FootprintSourceContentKey,
    Guid FootprintSourceAssetId,
    string FootprintSourceAssetPath,
    string FootprintName);

/// <summary>
/// The three licence flags are independent booleans, and nothing here checks them against each
/// other or against LicenseId.
/// </summary>
public sealed record LibraryPackageDependencyTerms(
    Guid SourceComponentId,
    Guid SourceRevisionId,
    string SourceContentKey,
    string SourceManifestDigest,
    string LicenseId,
    string LicenseUrl,
    string Attribution,
    bool RequiresAttribution,
    bool IsShareAlike,
    bool IsRedistributable);
