/*
 * Immutable records describe a design source request, the verified identity built on it with
 * account, project, owner and timestamp, and a task attachment's metadata.
 */
using System;

namespace TorlaVo.KiCad.Core.Companion;

public sealed record LibraryProjectSourceIdentityRequest(
    string SourceReference,
    string SourceCommitSha,
    string DesignPath,
    string DesignSha256);

/// <summary>
/// Repeats the request's four source fields; OrganizationId may be null.
/// </summary>
public sealed record LibraryProjectSourceIdentity(
    int SchemaVersion,
    string AccountId,
    int? OrganizationId,
    Guid ProjectId,
    string OwnerUserId,
    string SourceReference,
    string SourceCommitSha,
    string DesignPath,
    string DesignSha256,
    DateTimeOffset VerifiedAtUtc);

/// <summary>
/// The pixel, page and text counts default to null when not supplied.
/// </summary>
public sealed record CompanionAttachment(
    Guid Id,
    Guid TaskId,
    string Name,
    string Kind,
    string MediaType,
    long ByteLength,
    string Sha256,
    int? PixelWidth = null,
    int? PixelHeight = null,
    int? PageCount = null,
    int? TextLength = null);
