using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Finds the corpus parts whose exact ordering code matches the one the user typed, so one of them
/// can be confirmed as the revision's lifecycle binding.
/// </summary>
public interface ILibraryLifecycleBindingCandidateClient
{
    Task<LibraryLifecycleBindingCandidatesResponse> GetCandidatesAsync(LibraryContext context, Guid component, Guid revision, string orderingCode,
        CancellationToken cancellationToken = default);
}

public sealed class LibraryLifecycleBindingCandidateClient(CloudTransport transport) : ILibraryLifecycleBindingCandidateClient
{
    /// <summary>
    /// Unknown members are rejected and required constructor parameters are enforced, so a reply
    /// with extra or missing fields fails to deserialize instead of being accepted.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 16
    };

    /// <summary>
    /// The ordering code is trimmed and must hold 1 to 200 characters without control characters.
    /// The reply must answer this revision and this code, with at most 100 distinct, complete
    /// candidates.
    /// </summary>
    public async Task<LibraryLifecycleBindingCandidatesResponse> GetCandidatesAsync(LibraryContext context, Guid component, Guid revision, string orderingCode,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        LibraryContextClient.ValidateResponse(context, new LibraryContextSelection(context.AccountId, context.OrganizationId, context.ProjectId, null));
        if (!context.HasCapability("library:read"))
            throw new PluginException("The selected cloud context does not permit lifecycle reads.", 403, "context_changed");
        // A null code becomes empty and then fails the length check, so null, blank and over-long
        // codes all get the same input error.
        orderingCode = orderingCode?.Trim() ?? "";
        if (component == Guid.Empty || revision == Guid.Empty || !Text(orderingCode, 200))
            throw new PluginException("Select an exact component revision and enter its ordering code.", null, "invalid_lifecycle_binding");
        var query = new List<string> { "orderingCode=" + Uri.EscapeDataString(orderingCode) };
        if (context.OrganizationId is { } organization) query.Add("organizationId=" + organization.ToString(CultureInfo.InvariantCulture));
        if (context.ProjectId is { } project) query.Add("projectId=" + project.ToString("D"));
        // The reply is capped at 524288 bytes (512 KiB).
        var response = await transport.SendAsync<LibraryLifecycleBindingCandidatesResponse>(HttpMethod.Get,
            $"/v1/library/components/{component:D}/revisions/{revision:D}/lifecycle-binding/candidates?" + string.Join('&', query), null, cancellationToken,
            options: new() { RequestJsonOptions = Wire, ResponseJsonOptions = Wire, MaximumResponseBytes = 524288 });
        // The echoed code is trimmed and compared ignoring case, and versions equal to
        // long.MaxValue count as out of range. Distinct relies on record equality, so only fully
        // identical candidates count as duplicates.
        if (response is null || response.SchemaVersion != 1 || response.ComponentId != component || response.RevisionId != revision ||
            response.ComponentVersion is < 1 or long.MaxValue || response.BindingVersion is < 0 or long.MaxValue ||
            !string.Equals(response.RequestedOrderingCode?.Trim(), orderingCode, StringComparison.OrdinalIgnoreCase) ||
            response.Manufacturer is not null && !Text(response.Manufacturer, 500) || response.ManufacturerPartNumber is not null && !Text(response.ManufacturerPartNumber, 500) ||
            response.Candidates is null || response.Candidates.Count > 100 ||
            response.Candidates.Any(static candidate => candidate is null || candidate.CorpusPartPublicId == Guid.Empty || !Text(candidate.CorpusManufacturerSlug, 100) ||
                !Text(candidate.ExactManufacturer, 200) || !Text(candidate.ExactOrderingCode, 200)) ||
            response.Candidates.Distinct().Count() != response.Candidates.Count)
            throw LibraryLifecycleClient.InvalidResponse();
        // Each candidate is copied and the list is wrapped read-only, so the caller never holds
        // the deserialized objects.
        return response with { Candidates = Array.AsReadOnly(response.Candidates.Select(static candidate => candidate with { }).ToArray()) };
    }

    private static bool Text(string? value, int maximum) => !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(char.IsControl);
}
