namespace TorlaVo.KiCad.Core;

/// <summary>
/// Bounded keyset page for `getLibraryAssetSets`.
/// </summary>
public sealed record LibraryNativeAssetSetPage(
    int SchemaVersion,
    Guid ConnectionId,
    long ConnectionVersion,
    IReadOnlyList<LibraryNativeAssetSetSummary> Items,
    bool HasMore,
    long? NextBeforeVersion);
