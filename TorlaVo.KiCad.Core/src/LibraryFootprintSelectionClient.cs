using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Reads whether a component revision may take another footprint, prepares the choice of one
/// footprint asset for the personal or project library and records it.
/// </summary>
public interface ILibraryFootprintSelectionClient
{
    Task<LibraryFootprintSelectionOptions> GetOptionsAsync(LibraryContext context, Guid component, Guid revision, CancellationToken cancellationToken = default);

    LibraryFootprintSelectionCommand Prepare(LibraryContext context, LibraryFootprintSelectionOptions options, Guid footprintComponent, Guid footprintRevision,
        Guid footprintAsset, LibraryCadSelectionTarget target, string reason, string? idempotencyKey = null);

    Task<LibraryFootprintSelectionOptions> SubmitAsync(LibraryContext context, LibraryFootprintSelectionCommand command, CancellationToken cancellationToken = default);
}

public sealed class LibraryFootprintSelectionClient(CloudTransport transport) : ILibraryFootprintSelectionClient
{
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 16,
        Converters = { new JsonStringEnumConverter<LibraryCadSelectionTarget>(JsonNamingPolicy.CamelCase, false) }
    };
    private readonly object _identity = new();

    public async Task<LibraryFootprintSelectionOptions> GetOptionsAsync(LibraryContext context, Guid component, Guid revision, CancellationToken cancellationToken = default)
    {
        RequireContext(context, "library:read");
        var response = await transport.SendAsync<LibraryFootprintSelectionOptions>(HttpMethod.Get, Path(context, component, revision), null, cancellationToken,
            options: new() { RequestJsonOptions = Wire, ResponseJsonOptions = Wire, MaximumResponseBytes = 65536 });
        return Validate(response, component, revision);
    }

    /// <summary>
    /// The choice appends a revision, so the options must allow it; a project target needs a
    /// project context. The reason is trimmed to 1..2000 characters, and a supplied idempotency
    /// key lets a retried submit reuse it.
    /// </summary>
    public LibraryFootprintSelectionCommand Prepare(LibraryContext context, LibraryFootprintSelectionOptions options, Guid footprintComponent, Guid footprintRevision,
        Guid footprintAsset, LibraryCadSelectionTarget target, string reason, string? idempotencyKey = null)
    {
        RequireContext(context, "library:prepare");
        options = Validate(options, options?.ComponentId ?? Guid.Empty, options?.RevisionId ?? Guid.Empty);
        reason = reason?.Trim() ?? "";
        string key = idempotencyKey ?? Guid.NewGuid().ToString("N");
        if (!options.CanAppendRevision)
            throw new PluginException("A new revision cannot be added to this component.", null, "footprint_selection_closed");
        if (footprintComponent == Guid.Empty || footprintRevision == Guid.Empty || footprintAsset == Guid.Empty || !Enum.IsDefined(target) ||
            target == LibraryCadSelectionTarget.Project && context.ProjectId is null ||
            reason.Length is 0 or > 2000 || reason.Any(c => char.IsControl(c) && c is not ('\t' or '\n' or '\r')) ||
            key.Length is 0 or > 100 || key.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_' and not '.' and not ':'))
            throw new PluginException("Choose a footprint asset, a library this context can write and a reason.", null, "invalid_footprint_selection");
        var payload = JsonSerializer.SerializeToElement(new
        {
            footprintComponentId = footprintComponent,
            footprintRevisionId = footprintRevision,
            footprintAssetId = footprintAsset,
            target,
            expectedComponentVersion = options.ComponentVersion,
            reason
        }, Wire);
        return new LibraryFootprintSelectionCommand(_identity, context, options, footprintComponent, footprintRevision, footprintAsset, target, reason, key, payload);
    }

    /// <summary>
    /// Sends a command this client prepared for this context; the reply must be the same component
    /// revision one version past the one the choice expected.
    /// </summary>
    public async Task<LibraryFootprintSelectionOptions> SubmitAsync(LibraryContext context, LibraryFootprintSelectionCommand command, CancellationToken cancellationToken = default)
    {
        RequireContext(context, "library:prepare");
        ArgumentNullException.ThrowIfNull(command);
        command.RequireBinding(_identity, context);
        var response = await transport.SendAsync<LibraryFootprintSelectionOptions>(HttpMethod.Put, Path(context, command.ComponentId, command.RevisionId), command.Payload,
            cancellationToken, options: new()
            {
                RequestJsonOptions = Wire, ResponseJsonOptions = Wire, MaximumResponseBytes = 65536,
                ExpectedVersion = command.ExpectedComponentVersion, IdempotencyKey = command.IdempotencyKey
            });
        response = Validate(response, command.ComponentId, command.RevisionId);
        if (response.ComponentVersion != command.ExpectedComponentVersion + 1) throw Invalid();
        return response;
    }

    private static LibraryFootprintSelectionOptions Validate(LibraryFootprintSelectionOptions? options, Guid component, Guid revision)
    {
        if (options is null || component == Guid.Empty || revision == Guid.Empty || options.ComponentId != component || options.RevisionId != revision ||
            options.ComponentVersion is < 1 or long.MaxValue)
            throw Invalid();
        return options with { };
    }

    private static void RequireContext(LibraryContext context, string capability)
    {
        ArgumentNullException.ThrowIfNull(context);
        LibraryContextClient.ValidateResponse(context, new LibraryContextSelection(context.AccountId, context.OrganizationId, context.ProjectId, null));
        if (!context.HasCapability(capability))
            throw new PluginException("The selected cloud context does not permit footprint choices.", 403, "context_changed");
    }

    private static string Path(LibraryContext context, Guid component, Guid revision)
    {
        if (component == Guid.Empty || revision == Guid.Empty)
            throw new PluginException("Select an exact component revision.", null, "invalid_footprint_selection");
        var query = new List<string>();
        if (context.OrganizationId is { } organization) query.Add("organizationId=" + organization.ToString(CultureInfo.InvariantCulture));
        if (context.ProjectId is { } project) query.Add("projectId=" + project.ToString("D"));
        return $"/v1/library/components/{component:D}/revisions/{revision:D}/footprint-selection" + (query.Count == 0 ? "" : "?" + string.Join('&', query));
    }

    private static PluginException Invalid() => new("TorlaVoWeb returned an invalid or mismatched footprint selection.", null, "invalid_library_response");
}
