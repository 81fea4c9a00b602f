using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// What a connection's API key grants access to. Backend enforcement is authoritative;
/// this is the plugin's mirror used for gating: a key works when it is bound to at least
/// one cloud project or can read a library, and only the latter can serve as the
/// "no project open" library-picker connection.
/// </summary>
public sealed record ConnectionAccess(List<CloudProject> Projects, bool LibraryOnly, bool AiOnly = false)
{
    /// <summary>
    /// Probes what the key grants. A project entry counts only when it carries a
    /// non-blank string <c>id</c>. The probe order is projects, then libraries, then AI.
    /// </summary>
    public static async Task<ConnectionAccess> CheckAsync(
        CloudTransport transport, CancellationToken cancellationToken = default)
    {
        List<CloudProject> projects = await transport
            .GetListAsync("api/projects",
                model => model.ValueKind != JsonValueKind.Object
                    || !model.TryGetProperty("id", out JsonElement id)
                    || id.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(id.GetString()),
                cancellationToken);

        bool libraryOnly = false;
        // Libraries are probed only when no project qualifies, so a project-bound key keeps
        // libraryOnly false even if it can read libraries.
        if (projects.Count == 0)
        {
            CloudHttpResult lib = await transport
                .GetAuthenticatedAsync("api/libraries", cancellationToken: cancellationToken);
            // Only a cancellation or an explicit 403 counts as no library access; any other failed
            // status still sets libraryOnly.
            libraryOnly = lib.Ok || (!lib.Cancelled && lib.Status != System.Net.HttpStatusCode.Forbidden);
        }

        bool aiOnly = false;
        // AI is probed last, so aiOnly is true only when both earlier probes came up empty.
        if (projects.Count == 0 && !libraryOnly)
        {
            CloudHttpResult ai = await transport
                .GetAuthenticatedAsync("api/ai/models", cancellationToken: cancellationToken);
            aiOnly = ai.Ok || (!ai.Cancelled && ai.Status != System.Net.HttpStatusCode.Forbidden);
        }

        return new ConnectionAccess(projects, libraryOnly, aiOnly);
    }
}
