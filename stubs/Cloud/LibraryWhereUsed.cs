// The library stand-in's where-used route (Library.cs): the usage of a component across the
// organization's or the project's indexed designs. The stand-in indexes no designs (the program's
// component-index upload is not called), so every page answers with no projects and zero totals.
namespace TorlaVo.CloudStub;

public static partial class Library
{
    private static void MapWhereUsed(WebApplication app) =>
        app.MapGet("/v1/library/components/{componentId:guid}/occurrence-usage", (Guid componentId, string? scope, Guid? revisionId, HttpContext context, CloudData data) =>
            Scoped(context, data, selected =>
            {
                if (scope is not ("organization" or "project") || scope == "organization" && selected.OrganizationId is null || scope == "project" && selected.ProjectId is null)
                    return Account.Error(400, "invalid_request", "The usage scope does not fit the selected context.");
                if (Components(data).FirstOrDefault(c => c.ComponentId == componentId) is not { } component
                    || revisionId is { } revision && component.Revisions.All(r => r.RevisionId != revision)) return Missing();
                return Results.Json(new
                {
                    schemaVersion = 1, scope, organizationId = selected.OrganizationId, componentId, revisionId, totalProjects = 0, totalOccurrences = 0L,
                    designQuantity = 0L, populatedQuantity = 0L, mappingFacets = Array.Empty<object>(), results = Array.Empty<object>(), nextCursor = (string?)null
                });
            }));
}
