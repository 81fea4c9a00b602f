/*
 * Captures a reindex request's account, organization, project and expected version and generation
 * from a context and index status, then lets callers confirm, through RequireBinding, that the
 * same connection and project selection still hold before the request is used.
 */
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>Immutable reindex request bound to the cloud connection and project it was created for.</summary>
public sealed class ComponentUsageReindexCommand
{
    /// <summary>
    /// Compared by reference only, so a distinct but equal connection object fails the binding
    /// check.
    /// </summary>
    private readonly object _identity;
    public string AccountId { get; }
    public int? OrganizationId { get; }
    public Guid ProjectId { get; }
    public long ExpectedVersion { get; }
    public long ExpectedGeneration { get; }
    public string IdempotencyKey { get; }
    public string RootSchematicPath { get; }
    public bool Force { get; }
    public ComponentUsageSelection? Selection { get; }

    // Not publicly readable.
    internal JsonElement Payload { get; }

    internal ComponentUsageReindexCommand(object identity, LibraryContext context, ComponentIndexStatus status, string rootPath,
        bool force, string key, JsonElement payload, ComponentUsageSelection? selection = null)
    {
        _identity = identity;
        AccountId = context.AccountId;
        OrganizationId = context.OrganizationId;
        // The project comes from the status snapshot, not from the context, yet RequireBinding
        // checks it against the context's project.
        ProjectId = status.ProjectId;
        ExpectedVersion = status.Version;
        ExpectedGeneration = status.Generation;
        RootSchematicPath = rootPath;
        Force = force;
        IdempotencyKey = key;
        Payload = payload;
        Selection = selection;
    }

    internal void RequireBinding(object identity, LibraryContext context)
    {
        // Any mismatch throws with the error code "context_changed". A null organization on both
        // sides counts as a match.
        if (!ReferenceEquals(identity, _identity)
            || context.AccountId != AccountId
            || context.OrganizationId != OrganizationId
            || context.ProjectId != ProjectId)
            throw new PluginException("The indexing request belongs to a different cloud connection or selection.",
                errorCode: "context_changed");
    }
}
