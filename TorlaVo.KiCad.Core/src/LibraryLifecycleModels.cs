/*
 * Immutable records describing a component revision's lifecycle binding with its change history,
 * and an authorization's scope, state and expiry, each carrying a schema version.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// One recorded binding change; the actor, ordering code and reason may each be null.
/// </summary>
public sealed record LibraryLifecycleBindingHistoryItem(
    string? ActorDisplayName,
    string? ExactOrderingCode,
    long Version,
    string? Reason,
    DateTime CreatedAtUtc);

public sealed record LibraryLifecycleBindingResponse(
    int SchemaVersion,
    Guid ComponentId,
    Guid RevisionId,
    long ComponentVersion,
    string Manufacturer,
    string ManufacturerPartNumber,
    bool CanConfirm,
    LibraryLifecycleBindingSnapshot Binding,
    IReadOnlyList<LibraryLifecycleBindingHistoryItem> History);

/// <summary>
/// OrganizationId and ProjectId may both be null, and State is plain text rather than an enum.
/// </summary>
public sealed record LibraryLifecycleAuthorizationDocument(
    int SchemaVersion,
    Guid AuthorizationId,
    int? OrganizationId,
    Guid? ProjectId,
    Guid ComponentId,
    Guid RevisionId,
    string State,
    DateTime ExpiresAtUtc,
    string? Manufacturer = null,
    string? ManufacturerPartNumber = null);
