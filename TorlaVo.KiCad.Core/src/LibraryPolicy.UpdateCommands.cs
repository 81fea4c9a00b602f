/*
 * Packages a library policy update as a read-only command: the base constructor copies the
 * account, organization and project identifiers from a LibraryContext and stores the expected
 * version, idempotency key, optional reason and JSON payload. The organization variant passes null
 * as the expected organization version, while the project variant must supply one.
 */
using System;
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

public abstract class LibraryPolicyUpdateCommand
{
    public string AccountId { get; }
    public int? OrganizationId { get; }
    public Guid? ProjectId { get; }
    public long ExpectedVersion { get; }
    /// <summary>
    /// Organization updates leave this null; project updates always set it.
    /// </summary>
    public long? ExpectedOrganizationVersion { get; }
    public string IdempotencyKey { get; }
    public string? Reason { get; }
    /// <summary>
    /// Payload is internal, so only code in this assembly can read the JSON body.
    /// </summary>
    internal JsonElement Payload { get; }

    /// <summary>
    /// private protected means only derived classes in this assembly can call this constructor.
    /// </summary>
    private protected LibraryPolicyUpdateCommand(
        LibraryContext context,
        long expectedVersion,
        long? expectedOrganizationVersion,
        string key,
        string? reason,
        JsonElement payload)
    {
        AccountId = context.AccountId;
        OrganizationId = context.OrganizationId;
        ProjectId = context.ProjectId;
        ExpectedVersion = expectedVersion;
        ExpectedOrganizationVersion = expectedOrganizationVersion;
        IdempotencyKey = key;
        Reason = reason;
        Payload = payload;
    }
}

public sealed class OrganizationLibraryPolicyUpdate : LibraryPolicyUpdateCommand
{
    internal OrganizationLibraryPolicyUpdate(
        LibraryContext context,
        long version,
        string key,
        string? reason,
        JsonElement payload) : base(context, version, null, key, reason, payload)
    {
    }
}

public sealed class ProjectLibraryPolicyUpdate : LibraryPolicyUpdateCommand
{
    internal ProjectLibraryPolicyUpdate(
        LibraryContext context,
        long version,
        long organizationVersion,
        string key,
        string? reason,
        JsonElement payload)
        : base(context, version, organizationVersion, key, reason, payload)
    {
    }
}
