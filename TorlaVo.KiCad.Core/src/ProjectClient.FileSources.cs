/*
 * Builds the list of places a cloud project's files can be opened from, in a fixed order, with one
 * GET for releases and one for drafts, both keyed by the project's public id. A null body from
 * either call ends the whole listing through InvalidSources. A failed drafts call ends it too,
 * unless its status is 403. The two private records fix the JSON shape each list must have.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public sealed partial class ProjectClient
{
    /// <summary>
    /// The project's repository (its default branch), then its published releases, then its saved
    /// drafts. An account that may not read drafts (403) still gets the repository and releases,
    /// with DraftsUnavailable set.
    /// </summary>
    public async Task<CloudProjectFileSources> GetFileSourcesAsync(CloudProject project, CancellationToken cancellationToken = default)
    {
        // The repository entry takes id 0 and the project's own name; SourcePath refuses this
        // kind, so its files are never listed through this client.
        var sources = new List<CloudProjectFileSource> { new(CloudProjectFileSourceKind.Repository, project.PublicId, 0, project.Name) };
        var releases = await transport.SendAsync<List<CloudProjectRelease>>(HttpMethod.Get, $"api/projects/{project.PublicId:D}/releases",
            cancellationToken: cancellationToken).ConfigureAwait(false) ?? throw InvalidSources();
        foreach (var release in releases)
            sources.Add(new(CloudProjectFileSourceKind.Release, project.PublicId, release.Id, release.Name, release.Version, Commit: release.Commit));
        var draftsUnavailable = false;
        try
        {
            var drafts = await transport.SendAsync<List<CloudProjectDraft>>(HttpMethod.Get, $"api/projects/{project.PublicId:D}/drafts",
                cancellationToken: cancellationToken).ConfigureAwait(false) ?? throw InvalidSources();
            foreach (var draft in drafts)
                sources.Add(new(CloudProjectFileSourceKind.Draft, project.PublicId, draft.Id, draft.Name, RevisionNumber: draft.RevisionNumber));
        }
        catch (PluginException exception) when (exception.StatusCode == 403) { draftsUnavailable = true; }
        // The returned list is read-only, so callers cannot add or drop sources behind the flag.
        return new CloudProjectFileSources(sources.AsReadOnly(), draftsUnavailable);
    }

    private static PluginException InvalidSources() => new("TorlaVoWeb returned an invalid list of file sources.");

    /// <summary>
    /// A release missing Id, Name or Version fails deserialization instead of defaulting; Commit
    /// may be absent.
    /// </summary>
    private sealed record CloudProjectRelease([property: JsonRequired] int Id, [property: JsonRequired] string Name, [property: JsonRequired] string Version, string? Commit = null);

    private sealed record CloudProjectDraft([property: JsonRequired] int Id, [property: JsonRequired] string Name, int? RevisionNumber = null);
}
