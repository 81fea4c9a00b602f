/*
 * Immutable record of identifiers, versions and hash strings, compared by value.
 */
namespace TorlaVo.KiCad.Core;

/// <summary>
/// Equality covers all eleven fields, including the nullable ones.
/// </summary>
public sealed record LibraryHistoricalPackageIdentity(
    int SchemaVersion,
    string AccountId,
    int? OrganizationId,
    Guid? ProjectId,
    Guid ComponentId,
    Guid RevisionId,
    Guid MaterializationId,
    string ContentKey,
    string ValidatorVersion,
    string EngineeringFingerprint,
    string ManifestSha256);
