/*
 * Declares an immutable record holding a library package's identity, fingerprints, symbol and
 * footprint ids, licensing flags, units and asset list.
 */
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// CadSelection and DependencyTerms default to null, so callers may leave them out and readers must
/// handle their absence.
/// </summary>
public sealed record LibraryPackageManifest(
    int FormatVersion,
    Guid ComponentId,
    Guid RevisionId,
    string ContentKey,
    string ValidatorVersion,
    string EngineeringFingerprint,
    string FingerprintDomain,
    string FrozenSourceManifestDigest,
    string SymbolId,
    string FootprintId,
    bool NonPhysical,
    IReadOnlyList<int> Units,
    string LicenseId,
    string LicenseUrl,
    string Attribution,
    bool RequiresAttribution,
    bool IsShareAlike,
    bool IsRedistributable,
    IReadOnlyList<string> OptionalMissingModels,
    IReadOnlyList<LibraryPackageManifestAsset> Assets,
    LibraryPackageCadSelection? CadSelection = null,
    IReadOnlyList<LibraryPackageDependencyTerms>? DependencyTerms = null);
