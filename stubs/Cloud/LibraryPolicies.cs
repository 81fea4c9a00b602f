// The library stand-in's policy routes (Library.cs): the organization's policy allows every use
// (each rule disabled, cached offline placement allowed for up to 7 days), with the one history
// entry that created it; a project carries no overrides and has no history yet.
namespace TorlaVo.CloudStub;

public static partial class Library
{
    private static void MapPolicies(WebApplication app)
    {
        app.MapGet("/v1/library/organizations/{organizationId:int}/policies", (int organizationId, HttpContext context, CloudData data) =>
            InOrganization(context, data, organizationId, () => Results.Json(new { schemaVersion = 1, organizationId, policy = OrganizationPolicy(1) })));

        app.MapGet("/v1/library/projects/{projectId:guid}/policies", (Guid projectId, HttpContext context, CloudData data) =>
            Scoped(context, data, scope => scope.ProjectId is not null ? Account.Error(400, "invalid_request", "The project is named in the path.")
                : !Projects.Load(data).Any(p => p.Id == projectId) ? Account.Error(404, "not_found", "No such cloud project.")
                : Results.Json(new { schemaVersion = 1, organizationId = scope.OrganizationId, projectId, organizationPolicy = OrganizationPolicy(1), overrides = ProjectOverrides(0) })));

        app.MapGet("/v2/library/organizations/{organizationId:int}/policies/history", (int organizationId, HttpContext context, CloudData data) =>
            InOrganization(context, data, organizationId, () => Results.Json(new
            {
                schemaVersion = 2, organizationId, projectId = (Guid?)null, nextCursor = (string?)null,
                entries = new[]
                {
                    new
                    {
                        id = 1L, actorUserId = AccountId(data), actorDisplayName = "Local account", reason = "Organization library created",
                        previousVersion = 0L, version = 1L, organizationPolicyVersion = 1L, createdAtUtc = Created(data),
                        beforeOrganization = OrganizationPolicy(0), afterOrganization = OrganizationPolicy(1), beforeProject = (object?)null, afterProject = (object?)null
                    }
                }
            })));

        app.MapGet("/v2/library/projects/{projectId:guid}/policies/history", (Guid projectId, HttpContext context, CloudData data) =>
            Scoped(context, data, scope => !Projects.Load(data).Any(p => p.Id == projectId) ? Account.Error(404, "not_found", "No such cloud project.")
                : Results.Json(new { schemaVersion = 2, organizationId = scope.OrganizationId, projectId, entries = Array.Empty<object>(), nextCursor = (string?)null })));

        // Nothing waits for reconciliation: every scope is idle (not applicable without an organization).
        app.MapGet("/v1/library/organizations/{organizationId:int}/review-reconciliation", (int organizationId, HttpContext context, CloudData data) =>
            InOrganization(context, data, organizationId, () => Results.Json(new
            {
                schemaVersion = 1, organizationId, projectId = (Guid?)null, scopes = new[] { new { scope = "organization", state = "idle", failureCode = (string?)null } }
            })));

        app.MapGet("/v1/library/projects/{projectId:guid}/review-reconciliation", (Guid projectId, HttpContext context, CloudData data) =>
            Scoped(context, data, scope => !Projects.Load(data).Any(p => p.Id == projectId) ? Account.Error(404, "not_found", "No such cloud project.")
                : Results.Json(new
                {
                    schemaVersion = 1, organizationId = scope.OrganizationId, projectId,
                    scopes = scope.OrganizationId is null
                        ? new[] { new { scope = "project", state = "notApplicable", failureCode = (string?)null } }
                        : new[] { new { scope = "organization", state = "idle", failureCode = (string?)null }, new { scope = "project", state = "idle", failureCode = (string?)null } }
                })));
    }

    private static IResult InOrganization(HttpContext context, CloudData data, int organizationId, Func<IResult> answer) =>
        Account.Guard(context, data) ?? (organizationId != OrganizationId
            ? Account.Error(403, "library_forbidden", "This account is not a member of that organization.") : answer());

    /// <summary>The organization's allow-all policy document at a version.</summary>
    public static object OrganizationPolicy(long version) => new
    {
        schemaVersion = 1, version,
        reviewFieldRequirement = new { mode = "disabled", value = "optional" },
        placementReviewMinimum = new { mode = "disabled", value = "any" },
        releaseReviewMinimum = new { mode = "disabled", value = "any" },
        separationOfDuties = new { mode = "disabled", value = "allow" },
        offlineNewPlacement = new { mode = "disabled", value = "allowCachedPolicy" },
        placementLifecycleRestrictions = new { mode = "disabled", value = Array.Empty<string>() },
        releaseLifecycleRestrictions = new { mode = "disabled", value = Array.Empty<string>() },
        maximumCachedAuthorizationAgeSeconds = 604800
    };

    private static object ProjectOverrides(long version) => new
    {
        schemaVersion = 1, version, reviewFieldRequirement = (object?)null, placementReviewMinimum = (object?)null, releaseReviewMinimum = (object?)null,
        separationOfDuties = (object?)null, offlineNewPlacement = (object?)null, placementLifecycleRestrictions = (object?)null, releaseLifecycleRestrictions = (object?)null
    };

    private static DateTime Created(CloudData data) => File.GetCreationTimeUtc(Path.Combine(data.Root, "account.json"));
}
