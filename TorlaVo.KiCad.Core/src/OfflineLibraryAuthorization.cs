/*
 * Declares immutable records for offline library authorization: a public verification key, a
 * signed envelope carrying its payload as text with a signature, and a structured payload.
 */
namespace TorlaVo.KiCad.Core;

public sealed record LibraryOfflineVerificationKey(
    int SchemaVersion,
    string Issuer,
    string Algorithm,
    string KeyId,
    string PublicKeySpki);

public sealed record LibrarySignedOfflineAuthorization(
    int SchemaVersion,
    string Algorithm,
    string KeyId,
    string Payload,
    string Signature);

/// <summary>
/// OrganizationId and ProjectId are nullable and may be absent, while ValidUntil and
/// MaximumAgeSeconds are two separate time limits.
/// </summary>
public sealed record LibraryOfflineAuthorizationPayload(
    int SchemaVersion,
    string Issuer,
    string Audience,
    string AccountId,
    int? OrganizationId,
    Guid? ProjectId,
    Guid ComponentId,
    Guid RevisionId,
    LibraryCopyBinding Binding,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil,
    int MaximumAgeSeconds,
    LibraryUseDecision Decision);
