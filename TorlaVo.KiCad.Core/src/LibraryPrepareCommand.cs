using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// A frozen prepare request built by LibraryPackageClient.Prepare or PrepareHttpLibrary. It keeps
/// the client and context it was built for, so it cannot be replayed through another connection
/// or scope.
/// </summary>
public sealed class LibraryPrepareCommand
{
    private readonly object _clientIdentity;

    public string AccountId { get; }
    public int? OrganizationId { get; }
    public Guid? ProjectId { get; }
    public Guid ComponentId { get; }
    public Guid RevisionId { get; }
    public string ExpectedContentKey { get; }
    public long ExpectedOrganizationVersion { get; }
    public long ExpectedProjectVersion { get; }
    public string IdempotencyKey { get; }
    internal JsonElement Payload { get; }
    internal LibraryPackagePurpose Purpose { get; }

    internal LibraryPrepareCommand(object identity, LibraryContext context, Guid componentId, Guid revisionId, string expectedContentKey, long expectedOrganizationVersion, long expectedProjectVersion, string idempotencyKey, JsonElement payload, LibraryPackagePurpose purpose)
    {
        _clientIdentity = identity;
        AccountId = context.AccountId;
        OrganizationId = context.OrganizationId;
        ProjectId = context.ProjectId;
        ComponentId = componentId;
        RevisionId = revisionId;
        ExpectedContentKey = expectedContentKey;
        ExpectedOrganizationVersion = expectedOrganizationVersion;
        ExpectedProjectVersion = expectedProjectVersion;
        IdempotencyKey = idempotencyKey;
        Payload = payload;
        Purpose = purpose;
    }

    internal void RequireBinding(object identity, LibraryContext context)
    {
        // The client is compared by reference and the context by its account, organization and
        // project.
        if (!ReferenceEquals(identity, _clientIdentity) || context.AccountId != AccountId || context.OrganizationId != OrganizationId || context.ProjectId != ProjectId)
            throw new PluginException("The prepare command belongs to another cloud connection or context.", null, "context_changed");
    }
}
