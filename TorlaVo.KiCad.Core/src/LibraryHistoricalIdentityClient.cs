/*
 * Checks that a retained component package still has a matching historical identity that the
 * selected context can currently access. ValidateAsync first validates the account, organization
 * and project selection and requires the "library:read" capability. It then sends a GET for the
 * package's component, revision and materialization to the historical-identity endpoint. It
 * compares every identifying field of the reply with the context and the retained package, and
 * throws a PluginException on any difference or a null reply.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.KiCad.Core.Launcher;

namespace TorlaVo.KiCad.Core;

/// <summary>Current-access wrapper around the historical component identity API.</summary>
public sealed class LibraryHistoricalIdentityClient(CloudTransport transport)
    : ILibraryHistoricalIdentityClient
{
    /// <summary>
    /// Strict JSON settings used for both request and response: unknown members make
    /// deserialization fail, property names must match case exactly, required constructor
    /// parameters must be present, and nesting is limited to depth 8.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 8,
    };
    public async Task ValidateAsync(
        LibraryContext context,
        VerifiedLibraryPackage retained,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(retained);
        var selection = new LibraryContextSelection(
            context.AccountId, context.OrganizationId, context.ProjectId, null);
        LibraryContextClient.ValidateSelection(selection);
        // From here on, context is the value returned by ValidateResponse, so the capability check
        // and the final comparison use that value.
        context = LibraryContextClient.ValidateResponse(context, selection);
        if (!context.HasCapability("library:read"))
            throw new PluginException(
                "The selected context cannot read historical component identities.");
        var expected = retained.Package;
        // The query always starts with the materialization id and adds organization and project
        // only when present, e.g. organization 7 with a project gives
        // "materializationId=…&organizationId=7&projectId=…".
        var query = new List<string>(4)
        {
            $"materializationId={expected.MaterializationId:D}",
        };
        if (context.OrganizationId is int value)
            query.Add(FormattableString.Invariant($"organizationId={value}"));
        if (context.ProjectId is Guid project)
            query.Add($"projectId={project:D}");
        // The "D" format writes GUIDs as hyphenated 32-digit strings, and invariant formatting
        // keeps the numbers culture-neutral; the path ends in '?' so the joined query follows
        // directly.
        var path = FormattableString.Invariant(
            $"/v1/library/components/{expected.ComponentId:D}/revisions/{expected.RevisionId:D}/historical-identity?")
            + string.Join('&', query);
        var found = await transport.SendAsync<LibraryHistoricalPackageIdentity>(
            HttpMethod.Get, path, null, cancellationToken, null,
            new CloudRequestOptions
            {
                RequestJsonOptions = Json,
                ResponseJsonOptions = Json,
            });
        // A null organization or project in the reply must also be null in the context, so scope
        // is matched exactly, and only schema version 1 is accepted.
        if (found is null || found.SchemaVersion != 1
            || found.AccountId != context.AccountId
            || found.OrganizationId != context.OrganizationId
            || found.ProjectId != context.ProjectId
            || found.ComponentId != expected.ComponentId
            || found.RevisionId != expected.RevisionId
            || found.MaterializationId != expected.MaterializationId
            || found.ContentKey != expected.ContentKey
            || found.ValidatorVersion != expected.ValidatorVersion
            || found.EngineeringFingerprint != expected.EngineeringFingerprint
            || found.ManifestSha256 != expected.ManifestSha256
        ) throw new PluginException(
            "The retained old component has no matching current-access historical identity. Review a component replacement instead.",
            errorCode: "library_historical_identity_invalid");
    }
}
