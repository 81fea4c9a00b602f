using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// The saved files of one release or draft of a cloud project; UnsupportedEntries counts the
/// entries the listing left out.
/// </summary>
public sealed record CloudProjectFileSnapshot(
    CloudProjectFileSource Source,
    IReadOnlyList<CloudProjectFile> Files,
    int UnsupportedEntries = 0);

/// <summary>
/// The account's cloud projects on the connected server: listing, creation, their Git remotes and
/// the files saved in their releases and drafts.
/// </summary>
public sealed partial class ProjectClient(CloudTransport transport)
{
    public string Endpoint => transport.Endpoint;

    /// <summary>
    /// The project's repository on the server's Git hosting.
    /// </summary>
    public string GitUrl(CloudProject project) => Endpoint + "/git/" + project.PublicId.ToString("N") + ".git";

    /// <summary>
    /// Entries without a non-blank string id are left out, as in the access check.
    /// </summary>
    public Task<List<CloudProject>> ListAsync(CancellationToken cancellationToken = default) =>
        transport.GetListAsync("api/projects",
            model => model.ValueKind != JsonValueKind.Object
                || !model.TryGetProperty("id", out JsonElement id)
                || id.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(id.GetString()),
            cancellationToken);

    public async Task<CloudProject> CreateAsync(string name, string description)
    {
        JsonElement created = await transport.SendAsync<JsonElement>(HttpMethod.Post, "api/projects",
            new { name = name.Trim(), description = description.Trim() }).ConfigureAwait(false);
        return created.ValueKind == JsonValueKind.Object
            && created.TryGetProperty("id", out JsonElement id) && Guid.TryParse(id.GetString(), out Guid publicId)
            ? new CloudProject(publicId, created.TryGetProperty("name", out JsonElement saved) ? saved.GetString() ?? name : name,
                description)
            : throw new PluginException("TorlaVoWeb returned an invalid project.");
    }

    /// <summary>
    /// Lists the files of a release or draft source.
    /// </summary>
    public async Task<CloudProjectFileSnapshot> GetFilesAsync(CloudProjectFileSource source, CancellationToken cancellationToken = default)
    {
        var files = await transport.SendAsync<List<CloudProjectFile>>(HttpMethod.Get, SourcePath(source) + "/files",
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return new CloudProjectFileSnapshot(source, files ?? throw new PluginException("TorlaVoWeb returned an invalid file list."));
    }

    /// <summary>
    /// Saves one listed file to path, replacing it only once the whole file has arrived.
    /// </summary>
    public Task<CloudDownloadResult> DownloadFileAsync(CloudProjectFileSnapshot snapshot, CloudProjectFile file, string path,
        CancellationToken cancellationToken = default)
    {
        return ProjectFileDownload.SaveAsync(path, (stream, token) => transport.DownloadToAsync(
            SourcePath(snapshot.Source) + "/files/" + file.Id + "/content", stream, Math.Max(1, file.FileSize), null, token),
            cancellationToken);
    }

    private static string SourcePath(CloudProjectFileSource source) =>
        $"api/projects/{source.ProjectId:D}/" + source.Kind switch
        {
            CloudProjectFileSourceKind.Release => "releases/",
            CloudProjectFileSourceKind.Draft => "drafts/",
            _ => throw new PluginException("Repository files are read through Git.")
        } + source.Id;
}
