using System;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Interactive-authorization document with its state and expiry.
/// </summary>
public sealed record LibraryInteractiveAuthorizationDocument(
    int SchemaVersion,
    Guid AuthorizationId,
    int OrganizationId,
    string State,
    DateTime ExpiresAtUtc);
