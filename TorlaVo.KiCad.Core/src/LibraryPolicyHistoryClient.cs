/*
 * Fetches one page of organization or project policy history from the cloud service and accepts it
 * only after checking it against the selected library context. Both public getters call GetAsync,
 * which checks the context and paging arguments, builds the path and query, sends the request
 * through the transport with strict JSON options and a size cap, and then passes the reply to
 * Validate. Validate is public and static, so it checks the context again itself, and it returns a
 * copy of the page with normalized policy snapshots.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>Reads durable organization and governed-project policy history.</summary>
public sealed class LibraryPolicyHistoryClient : ILibraryPolicyHistoryClient
{
    private readonly CloudTransport _transport;

    /// <summary>Initialises a history client.</summary>
    public LibraryPolicyHistoryClient(CloudTransport transport) => _transport = transport;

    /// <summary>Gets organization history without serialising its policy documents.</summary>
    public Task<LibraryPolicyHistoryPage> GetOrganizationHistoryAsync(
        LibraryContext context,
        int limit = 25,
        string? cursor = null,
        CancellationToken cancellationToken = default) =>
        GetAsync(context, project: false, limit, cursor, cancellationToken);

    /// <summary>Gets project history without serialising policy or identity data.</summary>
    public Task<LibraryPolicyHistoryPage> GetProjectHistoryAsync(
        LibraryContext context,
        int limit = 25,
        string? cursor = null,
        CancellationToken cancellationToken = default) =>
        GetAsync(context, project: true, limit, cursor, cancellationToken);

    private async Task<LibraryPolicyHistoryPage> GetAsync(
        LibraryContext context,
        bool project,
        int limit,
        string? cursor,
        CancellationToken cancellationToken)
    {
        // The checked context replaces the argument, so the path, the query and the later Validate
        // call all use the context RequireContext returned.
        context = RequireContext(context, project);
        // Limit must be 1 to 50. A null cursor asks for the first page, and any other cursor must
        // pass ValidCursor before it goes into the URL.
        if (limit is < 1 or > 50 || !ValidCursor(cursor)) throw InvalidHistory();
        var query = new List<string>();
        string path;
        if (project)
        {
            path = $"/v2/library/projects/{context.ProjectId!.Value:D}/policies/history";
            // Organization id goes into the query only when the context has one; project mode
            // works without it.
            if (context.OrganizationId is { } organizationId)
                query.Add("organizationId=" + organizationId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        else
        {
            path = $"/v2/library/organizations/{context.OrganizationId!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}/policies/history";
        }
        query.Add("limit=" + limit.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // The cursor is percent-escaped, so reserved characters such as & or = cannot add or split
        // query parameters.
        if (cursor is not null) query.Add("cursor=" + Uri.EscapeDataString(cursor));
        var response = await _transport.SendAsync<LibraryPolicyHistoryPage>(
            HttpMethod.Get, path + "?" + string.Join('&', query), null, cancellationToken,
            options: new CloudRequestOptions { ResponseJsonOptions = WireJson, MaximumResponseBytes = 524288 });
        return Validate(response, context, project, limit);
    }

    /// <summary>Validates policy-document and session binding for a history response.</summary>
    public static LibraryPolicyHistoryPage Validate(
        LibraryPolicyHistoryPage response,
        LibraryContext context,
        bool project,
        int limit = 25)
    {
        RequireContext(context, project);
        // The page must use schema 2, echo the context's organization, carry the context's project
        // id in project mode and no project id otherwise, hold no more entries than the limit and
        // repeat no id; for example, 26 entries against a limit of 25, or ids 9, 7, 9, fail here.
        if (response is not { SchemaVersion: 2 } ||
            response.OrganizationId != context.OrganizationId ||
            response.ProjectId != (project ? context.ProjectId : null) ||
            response.Entries is null ||
            limit is < 1 or > 50 ||
            response.Entries.Count > limit ||
            !ValidCursor(response.NextCursor) ||
            response.Entries.Select(entry => entry?.Id).Distinct().Count() != response.Entries.Count)
        {
            throw InvalidHistory();
        }
        var entries = new List<LibraryPolicyHistoryEntry>();
        long? previousId = null;
        foreach (var entry in response.Entries)
        {
            // Ids must fall strictly from entry to entry, so 9, 7, 4 passes and 7, 9 fails. Each
            // step must raise the version by exactly one, for example PreviousVersion 3 with
            // Version 4, and PreviousVersion long.MaxValue is refused so the +1 cannot wrap
            // around. Timestamps must be UTC.
            if (entry is null || entry.Id <= 0 || (previousId.HasValue && entry.Id >= previousId.Value) ||
                entry.ActorUserId is not null && (!ValidText(entry.ActorUserId, 450) || entry.ActorUserId.Any(char.IsWhiteSpace)) ||
                !ValidText(entry.ActorDisplayName, 200) ||
                !ValidText(entry.Reason, 2000, multiline: true) ||
                entry.PreviousVersion is < 0 or long.MaxValue ||
                entry.Version != entry.PreviousVersion + 1 ||
                entry.OrganizationPolicyVersion < 0 ||
                entry.CreatedAtUtc.Kind != DateTimeKind.Utc)
            {
                throw InvalidHistory();
            }
            try
            {
                if (project)
                {
                    // A project entry must carry both project snapshots and no organization
                    // snapshot.
                    if (entry.BeforeOrganization is not null || entry.AfterOrganization is not null ||
                        entry.BeforeProject is null || entry.AfterProject is null)
                    {
                        throw InvalidHistory();
                    }
                    // Snapshots are normalized first, and their own versions must match the
                    // entry's version pair; the stored entry keeps the normalized copies.
                    var before = LibraryGovernanceClient.Normalize(entry.BeforeProject);
                    var after = LibraryGovernanceClient.Normalize(entry.AfterProject);
                    if (before.Version != entry.PreviousVersion || after.Version != entry.Version)
                        throw InvalidHistory();
                    entries.Add(entry with { BeforeProject = before, AfterProject = after });
                }
                else
                {
                    if (entry.BeforeProject is not null || entry.AfterProject is not null ||
                        entry.BeforeOrganization is null || entry.AfterOrganization is null)
                    {
                        throw InvalidHistory();
                    }
                    var before = LibraryGovernanceClient.Normalize(entry.BeforeOrganization);
                    var after = LibraryGovernanceClient.Normalize(entry.AfterOrganization);
                    // An organization entry must also record an organization policy version equal
                    // to its new version.
                    if (before.Version != entry.PreviousVersion ||
                        after.Version != entry.Version ||
                        entry.OrganizationPolicyVersion != entry.Version)
                    {
                        throw InvalidHistory();
                    }
                    entries.Add(entry with { BeforeOrganization = before, AfterOrganization = after });
                }
            }
            catch (PluginException)
            {
                // Any PluginException from normalization or from the checks above comes out as the
                // single invalid-history error.
                throw InvalidHistory();
            }
            previousId = entry.Id;
        }
        // The returned copy holds the normalized entries in server order, wrapped read-only.
        return response with { Entries = entries.AsReadOnly() };
    }

    private static LibraryContext RequireContext(LibraryContext context, bool project)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The selection is checked first, then the context is checked against that same selection,
        // and the context from ValidateResponse is the one passed on.
        LibraryContextClient.ValidateSelection(new LibraryContextSelection(
            context.AccountId, context.OrganizationId, context.ProjectId));
        context = LibraryContextClient.ValidateResponse(context, new LibraryContextSelection(
            context.AccountId, context.OrganizationId, context.ProjectId));
        // Reading needs the library:read capability plus a project id in project mode or an
        // organization id in organization mode; anything else raises policy_forbidden.
        return context.HasCapability("library:read") &&
            (!project || context.ProjectId.HasValue) &&
            (project || context.OrganizationId.HasValue)
            ? context
            : throw new PluginException(
                "Select an authorized cloud organization or project to read its policy history.",
                errorCode: "policy_forbidden");
    }

    /// <summary>
    /// Null means no cursor; otherwise the cursor must be 1 to 2048 characters with no control or
    /// whitespace characters.
    /// </summary>
    private static bool ValidCursor(string? cursor) => cursor is null ||
        (cursor.Length is > 0 and <= 2048 && !cursor.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)));

    /// <summary>
    /// Text must not be blank and must fit within maximum characters. Control characters are
    /// refused, except carriage return, line feed and tab when multiline is set.
    /// </summary>
    private static bool ValidText(string? text, int maximum, bool multiline = false) =>
        !string.IsNullOrWhiteSpace(text) && text.Length <= maximum &&
        !text.Any(c => char.IsControl(c) && (!multiline || c is not ('\r' or '\n' or '\t')));

    private static PluginException InvalidHistory() => new(
        "TorlaVoWeb returned an invalid or mismatched policy history page.",
        errorCode: "invalid_policy_history");

    /// <summary>
    /// Property names must match case exactly, required constructor parameters must be present,
    /// unknown members fail, nesting stops at 16 levels, and enums are read only from camelCase
    /// strings, not from numbers.
    /// </summary>
    private static readonly JsonSerializerOptions WireJson = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) },
    };
}
