/*
 * Defines two records: one holds the limits and version lists a library catalog reports, the other
 * identifies a discovered part.
 */
namespace TorlaVo.KiCad.Core;

/// <summary>
/// Version lists after Method default to null when omitted, so callers must handle null as well as
/// empty lists.
/// </summary>
public sealed record LibraryCatalogCapabilities(
    int SchemaVersion, IReadOnlyList<int> SupportedVersions, int MaximumCandidates,
    int MaximumParameterCriteria, bool ScopedLabels, bool CompleteFacets, string Method,
    IReadOnlyList<int>? ComponentDetailVersions = null, IReadOnlyList<int>? RevisionHistoryVersions = null,
    IReadOnlyList<int>? CadPresentationVersions = null, IReadOnlyList<int>? PrepareCadPresentationVersions = null,
    IReadOnlyList<int>? ScopedLabelReadVersions = null, IReadOnlyList<int>? ScopedLabelWriteVersions = null);

/// <summary>
/// Record equality compares all four members, so equal PartPublicId values with different ordering
/// codes are unequal.
/// </summary>
public sealed record LibraryDiscoveryIdentity(Guid PartPublicId, string? ManufacturerSlug, string Manufacturer, string? OrderingCode);
