namespace TorlaVo.KiCad.Core;

/// <summary>
/// One materialized, content-addressed component package as the server describes it. Every asset
/// is named by id and pinned by its exact size and SHA-256, and the manifest is pinned by
/// ManifestSha256. Record equality compares Assets by list reference.
/// </summary>
public sealed record LibraryPlacementPackage(
    Guid ComponentId,
    Guid RevisionId,
    string ContentKey,
    Guid MaterializationId,
    string ValidatorVersion,
    string EngineeringFingerprint,
    string ManifestSha256,
    string ManifestJson,
    string ClipboardMetadataJson,
    string LibraryAlias,
    string SymbolLibraryPath,
    string FootprintLibraryPath,
    IReadOnlyList<LibraryPlacementPackageAsset> Assets)
{
    /// <summary>The account, organization and project whose library context the package was prepared in.</summary>
    public string AccountId { get; init; } = "";
    public int? OrganizationId { get; init; }
    public Guid? ProjectId { get; init; }
}

/// <summary>
/// One downloadable file of a package; ProjectRelativePath is where it lands inside the receiving
/// project, with '/' separators.
/// </summary>
public sealed record LibraryPlacementPackageAsset(
    Guid AssetId,
    string Role,
    string ProjectRelativePath,
    long SizeBytes,
    string PlainSha256);

/// <summary>
/// The exact package identity a copy authorization is bound to.
/// </summary>
public sealed record LibraryCopyBinding(
    string ContentKey,
    Guid MaterializationId,
    string ValidatorVersion,
    string EngineeringFingerprint,
    string ManifestSha256);
