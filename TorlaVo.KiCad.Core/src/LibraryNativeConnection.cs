/*
 * Immutable positional records describing a library connection, the component revisions selected
 * under it, and the installation manifests and asset sets linked to it by ConnectionId.
 */
namespace TorlaVo.KiCad.Core;

public sealed record LibraryNativeConnection(
    int SchemaVersion,
    Guid ConnectionId,
    string Name,
    int? OrganizationId,
    Guid? ProjectId,
    long Version,
    DateTime CreatedAtUtc,
    bool IsRevoked);

public sealed record LibraryNativeSelection(
    Guid ComponentId,
    Guid RevisionId);

public sealed record LibraryNativeInstallationManifest(
    int SchemaVersion,
    Guid ConnectionId,
    IReadOnlyList<LibraryPlacementPackage> Packages);

/// <summary>
/// Record equality compares the Selection list by reference, so two asset sets with equal items are
/// unequal unless they share one list instance.
/// </summary>
public sealed record LibraryNativeAssetSet(
    int SchemaVersion,
    Guid AssetSetId,
    Guid ConnectionId,
    long Version,
    long ConnectionVersion,
    string ManifestSha256,
    string ManifestJson,
    bool IsPublished,
    IReadOnlyList<LibraryNativeSelection> Selection);

public sealed partial record LibraryNativeAssetSetSummary(
    Guid AssetSetId,
    long Version,
    string ManifestSha256,
    DateTime CreatedAtUtc,
    bool IsPublished,
    bool IsActive);
