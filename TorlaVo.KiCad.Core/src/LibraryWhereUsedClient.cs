/*
 * Queries the cloud occurrence-usage index in three steps: a per-project summary for a component,
 * the occurrence rows of one project at the snapshot that summary named, and the project's index
 * status. Every call first checks the selected context against the scope it reads, builds the
 * query string with Query, and sends it through the shared transport using the same enum-strict
 * JSON options and response size cap. Each reply is rejected unless it matches the request and its
 * counts agree with one another. Accepted replies are returned with their lists copied into
 * read-only arrays. Reindexing is a two-step call: Reindex freezes a command bound to this client
 * instance, and SubmitReindexAsync sends it.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Reads the occurrence-usage index of the cloud projects: which projects use a component (and
/// how many placed, populated and DNP occurrences), the occurrences of one project, and the
/// project's index state, whose reindex it can request. Every reply is checked against the
/// request it answers.
/// </summary>
public sealed class LibraryWhereUsedClient(CloudTransport transport) : ILibraryWhereUsedClient
{
    /// <summary>
    /// Enums are read and written as camel-case names; the converter's false argument rejects
    /// numeric enum values, so an unknown number fails deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web)
    {
        RespectRequiredConstructorParameters = true,
        MaxDepth = 16,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) }
    };
    /// <summary>
    /// A fresh object per client instance; reindex commands hold it and are compared by reference,
    /// so a command built by one client is refused by another.
    /// </summary>
    private readonly object _identity = new();

    /// <summary>
    /// A null revisionId asks about every revision; Guid.Empty is refused instead. Likewise a null
    /// cursor means the first page.
    /// </summary>
    public async Task<ComponentUsageResponse> SearchAsync(LibraryContext context, ComponentUsageScope scope, Guid componentId, Guid? revisionId = null,
        int limit = 25, string? cursor = null, bool export = false, Guid? projectFilter = null, CancellationToken cancellationToken = default)
    {
        RequireContext(context, scope);
        // Limit must be 1 to 100 here; ReadOccurrencesAsync allows up to 500.
        if (componentId == Guid.Empty || revisionId == Guid.Empty || limit is < 1 or > 100 || !Cursor(cursor) || projectFilter == Guid.Empty)
            throw Input();
        // Caller-specific parameters are appended after the shared ones, for example
        // "scope=organization&limit=25&organizationId=42&export=true".
        var query = Query(context, scope, limit, cursor, revisionId);
        if (export) query.Add("export=true");
        if (projectFilter is { } filter) query.Add("filterProjectId=" + filter.ToString("D"));
        var response = await transport.SendAsync<ComponentUsageResponse>(HttpMethod.Get,
            $"/v1/library/components/{componentId:D}/occurrence-usage?" + string.Join('&', query), null, cancellationToken, options: Options());
        // Totals never fall below the page, populated quantities never exceed design quantities,
        // and a next cursor follows only a non-empty page.
        if (response is null || response.SchemaVersion != 1 || response.Scope != scope || response.OrganizationId != context.OrganizationId ||
            response.ComponentId != componentId || response.RevisionId != revisionId || response.MappingFacets is null || response.Results is null ||
            response.Results.Count > limit || response.TotalProjects < response.Results.Count || response.TotalOccurrences < 0 ||
            response.PopulatedQuantity is < 0 || response.PopulatedQuantity > response.DesignQuantity ||
            response.NextCursor is not null && (!Cursor(response.NextCursor) || response.Results.Count == 0) ||
            response.MappingFacets.Any(static facet => facet is null || !Enum.IsDefined(facet.Status) || facet.Count < 0) ||
            response.MappingFacets.Select(static facet => facet.Status).Distinct().Count() != response.MappingFacets.Count ||
            response.Results.Any(project => project is null || project.ProjectId == Guid.Empty || project.SnapshotId == Guid.Empty || !Text(project.ProjectName, 500) ||
                project.SourceBranch is null || project.SourceCommitSha is null || !Text(project.Freshness, 40) || project.IndexedAtUtc.Kind != DateTimeKind.Utc ||
                project.OccurrenceCount < 0 || project.PopulatedQuantity is < 0 || project.PopulatedQuantity > project.DesignQuantity ||
                project.DnpOccurrenceCount is < 0 || project.DnpOccurrenceCount > project.OccurrenceCount ||
                project.IncompleteAnnotationCount is < 0 || project.IncompleteAnnotationCount > project.OccurrenceCount ||
                projectFilter is { } only && project.ProjectId != only) ||
            response.Results.Select(static project => project.ProjectId).Distinct().Count() != response.Results.Count)
            throw Invalid();
        // Each facet and project is copied with an empty with-expression into a new read-only
        // array, so the caller does not hold the lists the transport deserialized.
        return response with
        {
            MappingFacets = Array.AsReadOnly(response.MappingFacets.Select(static facet => facet with { }).ToArray()),
            Results = Array.AsReadOnly(response.Results.Select(static project => project with { }).ToArray())
        };
    }

    /// <summary>
    /// The project argument must be a summary row from SearchAsync, because its SnapshotId pins
    /// which indexed snapshot the rows are read from.
    /// </summary>
    public async Task<ComponentUsageOccurrencesResponse> ReadOccurrencesAsync(LibraryContext context, ComponentUsageScope scope, Guid componentId,
        ComponentUsageProject project, Guid? revisionId = null, int limit = 100, string? cursor = null, CancellationToken cancellationToken = default)
    {
        RequireContext(context, scope);
        // A ProjectId is required, but SnapshotId is not checked here; an empty one fails the
        // reply check below.
        if (componentId == Guid.Empty || project is null || project.ProjectId == Guid.Empty || revisionId == Guid.Empty || limit is < 1 or > 500 || !Cursor(cursor))
            throw Input();
        // The snapshot id is added after the shared parameters, and the project id goes into the
        // path rather than the query.
        var query = Query(context, scope, limit, cursor, revisionId);
        query.Add("snapshotId=" + project.SnapshotId.ToString("D"));
        var response = await transport.SendAsync<ComponentUsageOccurrencesResponse>(HttpMethod.Get,
            $"/v1/library/components/{componentId:D}/occurrence-usage/projects/{project.ProjectId:D}/occurrences?" + string.Join('&', query), null,
            cancellationToken, options: Options());
        // The rows must come from the snapshot the project summary was read from; a DNP or
        // non-physical occurrence populates nothing.
        if (response is null || response.SchemaVersion != 1 || response.ProjectId != project.ProjectId || response.SnapshotId != project.SnapshotId ||
            response.Results is null || response.Results.Count > limit || response.Total < response.Results.Count ||
            !string.IsNullOrEmpty(response.NextCursor) && (!Cursor(response.NextCursor) || response.Results.Count == 0) ||
            response.Results.Any(row => row is null || row.OccurrenceId == Guid.Empty || row.SymbolUuid == Guid.Empty || row.Unit < 1 ||
                !LibraryPackageValidation.SafeRelativePath(row.SchematicPath) || row.SheetInstancePath is null || row.Reference is null || !Enum.IsDefined(row.MappingStatus) ||
                row.MappingCode is null || row.DesignQuantity < 0 || row.PopulatedQuantity < 0 || row.PopulatedQuantity > row.DesignQuantity ||
                (row.IsDnp || row.IsNonPhysical) && row.PopulatedQuantity != 0 || revisionId is { } exact && row.RevisionId is { } mapped && mapped != exact) ||
            response.Results.Select(static row => row.OccurrenceId).Distinct().Count() != response.Results.Count)
            throw Invalid();
        // The rows are copied into a read-only array in the same way as the search results.
        return response with { Results = Array.AsReadOnly(response.Results.Select(static row => row with { }).ToArray()) };
    }

    /// <summary>
    /// Project scope guarantees ProjectId is set, which is what the null-forgiving access in
    /// IndexPath and below relies on.
    /// </summary>
    public async Task<ComponentIndexStatus> GetIndexStatusAsync(LibraryContext context, CancellationToken cancellationToken = default)
    {
        RequireContext(context, ComponentUsageScope.Project);
        var status = await transport.SendAsync<ComponentIndexStatus>(HttpMethod.Get, IndexPath(context), null, cancellationToken, options: Options());
        return ValidateStatus(status, context.ProjectId!.Value);
    }

    /// <summary>
    /// Only a status that allows reindexing gives a command; the root schematic, when given, is a
    /// safe relative .kicad_sch path, else the status's own root is kept. The command expects the
    /// status's version and generation, so a reindex requested meanwhile fails on submit.
    /// </summary>
    public ComponentUsageReindexCommand Reindex(LibraryContext context, ComponentIndexStatus status, string? rootSchematicPath = null, bool force = false,
        string? idempotencyKey = null)
    {
        // The status is validated again here because the caller may pass a status that this client
        // did not return.
        RequireContext(context, ComponentUsageScope.Project);
        status = ValidateStatus(status, context.ProjectId!.Value);
        // A given path is trimmed and replaces the status root even when trimming leaves it empty;
        // only a null argument falls back to the status's root. For example, " top.kicad_sch "
        // becomes "top.kicad_sch", and "   " becomes "", which sends a null root.
        var root = rootSchematicPath?.Trim() ?? status.RootSchematicPath ?? "";
        var key = idempotencyKey ?? Guid.NewGuid().ToString("N");
        // The permission check comes before the input checks, so a forbidden account gets a 403
        // even when its path or key is also malformed.
        if (!status.CanReindex) throw new PluginException("This account cannot reindex the project.", 403, "library_forbidden");
        // A generated key is 32 hex characters and always passes. A supplied key must be 1 to 100
        // ASCII letters, digits or the characters - _ . :.
        if (root.Length > 0 && (!LibraryPackageValidation.SafeRelativePath(root) || !root.EndsWith(".kicad_sch", StringComparison.OrdinalIgnoreCase)) ||
            key.Length is 0 or > 100 || key.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not '.' and not ':'))
            throw Input();
        // expectedGeneration lets the server refuse the request if the index has moved on since
        // this status was read.
        var payload = JsonSerializer.SerializeToElement(new { expectedGeneration = status.Generation, rootSchematicPath = root.Length == 0 ? null : root, force }, Wire);
        return new ComponentUsageReindexCommand(_identity, context, status, root, force, key, payload);
    }

    /// <summary>
    /// The accepted generation must be newer than the one the command expected, for the same
    /// project.
    /// </summary>
    public async Task<ComponentIndexRequestResponse> SubmitReindexAsync(LibraryContext context, ComponentUsageReindexCommand command,
        CancellationToken cancellationToken = default)
    {
        RequireContext(context, ComponentUsageScope.Project);
        ArgumentNullException.ThrowIfNull(command);
        // This throws unless the command came from this client instance and the context still has
        // the same account, organization and project.
        command.RequireBinding(_identity, context);
        // The command's expected version and idempotency key travel as request options rather than
        // in the body, so a retry with the same key can be deduplicated.
        var response = await transport.SendAsync<ComponentIndexRequestResponse>(HttpMethod.Post, IndexPath(context, "/requests"),
            command.Payload, cancellationToken, options: Options() with { ExpectedVersion = command.ExpectedVersion, IdempotencyKey = command.IdempotencyKey });
        // The accepted generation must move past the expected one; with an expected generation of
        // 7, a reply accepting 7 or lower is rejected.
        if (response is null || response.SchemaVersion != 1 || response.ProjectId != command.ProjectId || response.JobId == Guid.Empty ||
            response.AcceptedGeneration <= command.ExpectedGeneration)
            throw Invalid();
        // The nested status goes through the same checks as one read directly.
        return response with { Status = ValidateStatus(response.Status, command.ProjectId) };
    }

    private static ComponentIndexStatus ValidateStatus(ComponentIndexStatus? status, Guid project)
    {
        // Version and Generation must lie between 0 and long.MaxValue − 1. IndexedAtUtc may be
        // absent, but when present its Kind must be Utc.
        if (status is null || status.SchemaVersion != 1 || status.ProjectId != project || status.Version is < 0 or long.MaxValue || status.Generation is < 0 or long.MaxValue ||
            !Text(status.State, 40) || status.DefaultBranch is null || status.SourceCommitSha is null || status.SnapshotId == Guid.Empty ||
            status.IndexedAtUtc is { Kind: not DateTimeKind.Utc } || status.FailureCode is not null && !Text(status.FailureCode, 100) ||
            status.RootSchematicPath is not null && !LibraryPackageValidation.SafeRelativePath(status.RootSchematicPath))
            throw Invalid();
        return status with { };
    }

    private static void RequireContext(LibraryContext context, ComponentUsageScope scope)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The context is checked by the context client's response validation against a selection
        // rebuilt from the context's own account, organization and project.
        LibraryContextClient.ValidateResponse(context, new LibraryContextSelection(context.AccountId, context.OrganizationId, context.ProjectId, null));
        // Organization scope needs an organization id and project scope needs a project id; any
        // scope also needs the library:read capability.
        if (!context.HasCapability("library:read") || !Enum.IsDefined(scope) ||
            scope == ComponentUsageScope.Organization && context.OrganizationId is null || scope == ComponentUsageScope.Project && context.ProjectId is null)
            throw new PluginException("The selected cloud context does not permit this where-used read.", 403, "context_changed");
    }

    private static List<string> Query(LibraryContext context, ComponentUsageScope scope, int limit, string? cursor, Guid? revisionId)
    {
        // The scope name is camel-cased for the wire, so Organization becomes "organization", and
        // the limit is formatted with the invariant culture.
        var query = new List<string> { "scope=" + JsonNamingPolicy.CamelCase.ConvertName(scope.ToString()), "limit=" + limit.ToString(CultureInfo.InvariantCulture) };
        if (context.OrganizationId is { } organization) query.Add("organizationId=" + organization.ToString(CultureInfo.InvariantCulture));
        if (context.ProjectId is { } project) query.Add("projectId=" + project.ToString("D"));
        if (revisionId is { } revision) query.Add("revisionId=" + revision.ToString("D"));
        // The cursor is opaque server text, so it is percent-escaped before it is placed in the
        // query.
        if (cursor is not null) query.Add("cursor=" + Uri.EscapeDataString(cursor));
        return query;
    }

    /// <summary>
    /// The suffix goes before the query string, for example
    /// ".../component-index/requests?organizationId=42". Without an organization the query string
    /// is left off entirely.
    /// </summary>
    private static string IndexPath(LibraryContext context, string suffix = "") =>
        $"/v1/library/projects/{context.ProjectId!.Value:D}/component-index{suffix}" +
        (context.OrganizationId is { } organization ? "?organizationId=" + organization.ToString(CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// Null counts as valid so that a first page needs no cursor; any other cursor must be 1 to
    /// 2048 characters with no control characters.
    /// </summary>
    private static bool Cursor(string? cursor) => cursor is null || cursor.Length is > 0 and <= 2048 && !cursor.Any(char.IsControl);
    private static bool Text(string? value, int maximum) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(char.IsControl);
    /// <summary>
    /// Both requests and responses use the Wire options, and replies larger than 2 MiB are refused.
    /// </summary>
    private static CloudRequestOptions Options() => new() { RequestJsonOptions = Wire, ResponseJsonOptions = Wire, MaximumResponseBytes = 2 * 1024 * 1024 };
    private static PluginException Input() => new("Select an exact component revision, a page size and a project in this context.", null, "invalid_library_request");
    private static PluginException Invalid() => new("TorlaVoWeb returned invalid or mismatched usage data.", null, "invalid_library_response");
}
