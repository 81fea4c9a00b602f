// The library stand-in's routes of a component revision update (Library.cs): the historical identity
// of a package the stand-in prepared (answered from <data>/library/packages.json), and the source
// identity of a stored project's saved schematic, verified in the project's own hosted repository
// (the commit must be in the named reference's history and the schematic blob there must have the
// digest sent, or be a Git LFS pointer to it).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaVo.CloudStub;

public static partial class Library
{
    private static void MapRevisionUpdates(WebApplication app)
    {
        app.MapGet(RevisionRoute + "/historical-identity", (Guid componentId, Guid revisionId, Guid materializationId, HttpContext context, CloudData data) =>
            Scoped(context, data, scope => Package(data, revisionId) is not { } package || package.ComponentId != componentId || package.MaterializationId != materializationId
                ? Account.Error(404, "not_found", "This server never prepared that package of the revision.")
                : Results.Json(new
                {
                    schemaVersion = 1, accountId = AccountId(data), organizationId = scope.OrganizationId, projectId = scope.ProjectId, componentId, revisionId,
                    materializationId, contentKey = package.ContentKey, validatorVersion = ValidatorVersion,
                    engineeringFingerprint = Sha256(ValidatorVersion + "/" + package.ContentKey), manifestSha256 = package.ManifestSha256
                })));

        app.MapPost("/v1/library/projects/{projectId:guid}/source-identity", async (Guid projectId, HttpContext context, CloudData data) =>
        {
            if (Account.Guard(context, data) is { } denied) return denied;
            int? organization = null;
            if (context.Request.Query.TryGetValue("organizationId", out var o))
            {
                if (!int.TryParse(o, out var id) || id != OrganizationId) return Account.Error(403, "library_forbidden", "This account is not a member of that organization.");
                organization = id;
            }
            if (Projects.Repository(data, projectId) is not { } repository) return Account.Error(404, "not_found", "No such cloud project.");
            if (await Body(context) is not { ValueKind: JsonValueKind.Object } body || Text(body, "sourceReference") is not { } reference
                || Text(body, "sourceCommitSha") is not { } commit || Text(body, "designPath") is not { } design || Text(body, "designSha256") is not { } digest)
                return Account.Error(400, "invalid_request", "Name the source reference, commit, schematic path and its SHA-256.");
            if ((await Projects.RunGitAsync(repository, "merge-base", "--is-ancestor", commit, reference)).ExitCode != 0)
                return Account.Error(409, "library_project_source_mismatch", "That commit is not in the registered reference's history.");
            var (found, blob) = await Projects.RunGitAsync(repository, "cat-file", "blob", commit + ":" + design);
            var text = Encoding.UTF8.GetString(blob);
            if (found != 0 || (Convert.ToHexStringLower(SHA256.HashData(blob)) != digest && !text.Contains("\noid sha256:" + digest + "\n", StringComparison.Ordinal)))
                return Account.Error(409, "library_project_source_mismatch", "The registered commit holds no such schematic.");
            return Results.Json(new
            {
                schemaVersion = 1, accountId = AccountId(data), organizationId = organization, projectId, ownerUserId = AccountId(data),
                sourceReference = reference, sourceCommitSha = commit, designPath = design, designSha256 = digest, verifiedAtUtc = DateTimeOffset.UtcNow
            });
        });
    }

    private static string? Text(JsonElement body, string name) =>
        body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
