using System.Globalization;
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Browses the governed component catalog and reads one exact revision; every reply is checked
/// against the context and ids it was asked for.
/// </summary>
public interface ILibraryCatalogClient
{
    Task<CloudComponentSearchResponse> SearchAsync(LibraryContext context, string query, int limit = 25, CancellationToken cancellationToken = default);
    Task<CloudComponentRevisionResponse> GetRevisionAsync(LibraryContext context, Guid componentId, Guid revisionId, CancellationToken cancellationToken = default);
}

public sealed class LibraryCatalogClient(CloudTransport transport) : ILibraryCatalogClient
{
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = false, RespectRequiredConstructorParameters = true, MaxDepth = 32, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) } };

    public async Task<CloudComponentSearchResponse> SearchAsync(LibraryContext context, string query, int limit = 25, CancellationToken cancellationToken = default)
    {
        context = Context(context);
        query = query?.Trim() ?? "";
        if (query.Length > 200 || limit is < 1 or > 100) throw new PluginException("Enter a shorter search and a page size between 1 and 100.", null, "invalid_library_request");
        var path = "/v1/library/components?query=" + Uri.EscapeDataString(query) + "&limit=" + limit.ToString(CultureInfo.InvariantCulture) + Scope(context, '&');
        var response = await transport.SendAsync<CloudComponentSearchResponse>(HttpMethod.Get, path, null, cancellationToken, options: Options());
        // A page holds at most the requested number of distinct components, each with distinct,
        // well-formed revisions.
        if (response is null || response.SchemaVersion != 1 || response.Results is null || response.Results.Count > limit || response.Total < response.Results.Count ||
            response.Results.Any(static component => component is null || component.ComponentId == Guid.Empty || component.Revisions is null ||
                component.Revisions.Any(static revision => revision is null || revision.RevisionId == Guid.Empty || !LibraryPackageValidation.Digest(revision.ContentKey) || revision.CadReadiness is not ("ready" or "pending")) ||
                component.Revisions.Select(static revision => revision.RevisionId).Distinct().Count() != component.Revisions.Count) ||
            response.Results.Select(static component => component.ComponentId).Distinct().Count() != response.Results.Count)
            throw Invalid();
        return response with { Results = Array.AsReadOnly(response.Results.Select(static component => component with { Revisions = Array.AsReadOnly(component.Revisions.ToArray()) }).ToArray()) };
    }

    public async Task<CloudComponentRevisionResponse> GetRevisionAsync(LibraryContext context, Guid componentId, Guid revisionId, CancellationToken cancellationToken = default)
    {
        context = Context(context);
        if (componentId == Guid.Empty || revisionId == Guid.Empty) throw new PluginException("Select an exact component revision in the current context.", null, "invalid_library_request");
        var response = await transport.SendAsync<CloudComponentRevisionResponse>(HttpMethod.Get, $"/v1/library/components/{componentId:D}/revisions/{revisionId:D}" + Scope(context, '?'), null, cancellationToken, options: Options());
        return ValidateRevisionResponse(response, context, componentId, revisionId);
    }

    /// <summary>
    /// The revision must be the one asked for, with digests, licence, lifecycle and assets well
    /// formed, asset ids and paths unique, and its organization review consistent with it.
    /// </summary>
    public static CloudComponentRevisionResponse ValidateRevisionResponse(CloudComponentRevisionResponse response, LibraryContext context, Guid componentId, Guid revisionId)
    {
        if (response is null || response.SchemaVersion != 1 || response.Component?.ComponentId != componentId || response.Revision is not { } revision || revision.RevisionId != revisionId ||
            !LibraryPackageValidation.Digest(revision.ContentKey) || revision.CadReadiness is not ("ready" or "pending") || !LibraryPackageValidation.Digest(response.SourceDigest) ||
            string.IsNullOrWhiteSpace(response.LicenseId) || response.LicenseId.Length > 128 || !LibraryComponentDetailClient.Url(response.LicenseUrl) || response.Attribution is null ||
            response.RequiresAttribution && string.IsNullOrWhiteSpace(response.Attribution) || !Enum.IsDefined(response.LifecycleStatus) || response.Assets is null || response.Assets.Count > LibraryPackageValidation.MaximumAssets ||
            response.Assets.Any(static asset => asset is null || asset.AssetId == Guid.Empty || string.IsNullOrWhiteSpace(asset.Role) || !LibraryPackageValidation.SafeRelativePath(asset.Path) || !LibraryPackageValidation.Digest(asset.PlainSha256) || asset.SizeBytes < 0) ||
            response.Assets.Select(static asset => asset.AssetId).Distinct().Count() != response.Assets.Count || response.Assets.Select(static asset => asset.Path).Distinct(StringComparer.Ordinal).Count() != response.Assets.Count)
            throw Invalid();
        return response with { OrganizationReview = ValidateReview(response.OrganizationReview, context, revision)!, Assets = Array.AsReadOnly(response.Assets.ToArray()) };
    }

    /// <summary>
    /// No review is valid. A review exists only in an organization context; a reviewed, approved or
    /// rejected one names its reviewer, time, validator and fingerprint, an approved one also its
    /// approver, and it may match current readiness only when the revision is ready.
    /// </summary>
    public static CloudOrganizationReview? ValidateReview(CloudOrganizationReview? review, LibraryContext context, CloudRevisionSummary revision)
    {
        if (review is null) return null;
        var reviewed = review.Status is LibraryReviewStatus.Reviewed or LibraryReviewStatus.Approved or LibraryReviewStatus.Rejected;
        if (context?.OrganizationId is null || revision is null || !Enum.IsDefined(review.Status) || review.Version is <= 0 or >= long.MaxValue ||
            reviewed && (string.IsNullOrWhiteSpace(review.ReviewedByUserId) || review.ReviewedAtUtc is not { Kind: DateTimeKind.Utc } || string.IsNullOrWhiteSpace(review.ValidatorVersion) || !LibraryPackageValidation.Digest(review.EngineeringFingerprint)) ||
            review.Status == LibraryReviewStatus.Approved && (string.IsNullOrWhiteSpace(review.ApprovedByUserId) || review.ApprovedAtUtc is not { Kind: DateTimeKind.Utc }) ||
            review.MatchesCurrentReadiness && (!reviewed || revision.CadReadiness != "ready"))
            throw Invalid();
        return review with { };
    }

    private static LibraryContext Context(LibraryContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        context = LibraryContextClient.ValidateResponse(context, new(context.AccountId, context.OrganizationId, context.ProjectId, null));
        if (!context.HasCapability("library:read")) throw new PluginException("This context does not permit catalog reads.", null, "library_forbidden");
        return context;
    }

    /// <summary>
    /// The organization and project of the context as query parameters, starting with prefix;
    /// empty for a personal context.
    /// </summary>
    private static string Scope(LibraryContext context, char prefix)
    {
        var values = new List<string>();
        if (context.OrganizationId is { } organization) values.Add("organizationId=" + organization.ToString(CultureInfo.InvariantCulture));
        if (context.ProjectId is { } project) values.Add("projectId=" + project.ToString("D"));
        return values.Count == 0 ? "" : prefix + string.Join('&', values);
    }

    private static CloudRequestOptions Options() => new() { RequestJsonOptions = Wire, ResponseJsonOptions = Wire };
    private static PluginException Invalid() => new("TorlaVoWeb returned an invalid or mismatched component revision.", null, "library_catalog_invalid");
}
