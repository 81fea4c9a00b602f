/*
 * Lists and downloads a cloud project's repository files from bare clones kept under one temporary
 * root, with one subfolder per project id. GetFilesAsync first calls FetchAsync, which clones the
 * project on its first request and fetches it on later ones. It then resolves the requested
 * revision to a commit and lists that commit's tree. The snapshot it returns carries the resolved
 * commit, and DownloadAsync reads blobs from the same clone at that commit. A single semaphore
 * serializes clone, fetch and the deletion of the root at disposal.
 */
using System.Globalization;
using System.Security.Cryptography;
using TorlaVo.KiCad.Core;

namespace TorlaVo.KiCad;

/// <summary>
/// Browses and downloads the files of a cloud project's git repository through a private bare
/// clone in a temporary folder, fetched again for every listing and deleted on disposal. A
/// listing is pinned to the commit it was read at, so its downloads read that same commit.
/// </summary>
public sealed class ProjectRepositoryFiles(ProjectClient client, string key) : IAsyncDisposable
{
    /// <summary>
    /// 1L &lt;&lt; 30 is 1 GiB; larger blobs are counted as unsupported instead of listed.
    /// </summary>
    private const long MaximumFileBytes = 1L << 30;
    /// <summary>
    /// Each instance gets its own freshly generated folder name under the system temp path.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "torlavo-repository-" + Guid.NewGuid().ToString("N"));
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Project ids this instance has cloned; the first request for an id clones, later ones fetch
    /// into the existing clone.
    /// </summary>
    private readonly HashSet<Guid> _cloned = [];

    public async Task<CloudProjectFileSnapshot> GetFilesAsync(CloudProjectFileSource source, CancellationToken cancellationToken = default)
    {
        var directory = await FetchAsync(source, cancellationToken);
        var local = new WorkspaceGit(_root);
        // Precedence is explicit commit, then named branch, then HEAD; for example Branch "main"
        // with no Commit resolves "refs/heads/main".
        var revision = source.Commit ?? (source.Branch is { Length: > 0 } branch ? "refs/heads/" + branch : "HEAD");
        // The "^{commit}" suffix makes rev-parse fail unless the revision peels to a commit; the
        // trimmed full id is used for the listing and pinned into the snapshot.
        var commit = (await local.RunAsync(directory, true, cancellationToken, ["rev-parse", "--verify", revision + "^{commit}"])).Output.Trim();
        // With -z, entries are NUL-separated and paths are not quoted; --full-tree lists from the
        // repository root.
        var listing = (await local.RunAsync(directory, true, cancellationToken, ["ls-tree", "-r", "-l", "-z", "--full-tree", commit])).Output;
        var files = new List<CloudProjectFile>();
        var unsupported = 0;
        foreach (var entry in listing.Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            // "<mode> <type> <object> <size>\t<path>"; links (120000) and submodules (160000) are not files.
            var tab = entry.IndexOf('\t');
            // Fields are mode, type, object id and size; -l pads the size with spaces, which the
            // empty-entry removal absorbs.
            var fields = entry[..tab].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var path = entry[(tab + 1)..];
            // NumberStyles.None rejects signs and surrounding whitespace, and a non-blob entry's
            // "-" size fails to parse; every rejected entry only increments the unsupported count.
            if (fields[0] is not ("100644" or "100755") || !long.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out var size)
                || size > MaximumFileBytes || !SafePath(path)) { unsupported++; continue; }
            // Ids are 1-based positions among listed files, and fields[2] is the blob's object id.
            files.Add(new CloudProjectFile(files.Count + 1, path, size, "application/octet-stream", fields[2]));
        }
        // Because Commit now holds the resolved id, downloads from this snapshot read it even if
        // the branch later moves.
        return new CloudProjectFileSnapshot(source with { Commit = commit }, files, unsupported);
    }

    public async Task<CloudDownloadResult> DownloadAsync(CloudProjectFileSnapshot snapshot, CloudProjectFile file, string path,
        CancellationToken cancellationToken = default)
    {
        // The file must belong to this snapshot, and the snapshot must be pinned to a commit.
        if (!snapshot.Files.Contains(file) || snapshot.Source.Commit is not { } commit)
            throw new PluginException("Select the file again from the current listing.");
        // Same layout as FetchAsync; the clone exists only after a listing of this project.
        var directory = Path.Combine(_root, snapshot.Source.ProjectId.ToString("N"));
        var bytes = await new WorkspaceGit(_root).ReadBlobAsync(directory, commit, file.FileName, cancellationToken);
        // A length different from the listed size stops the download before anything is written.
        if (bytes.LongLength != file.FileSize) throw new PluginException("The repository file changed while it was read. Refresh and retry.");
        return await ProjectFileDownload.SaveAsync(path, async (stream, token) =>
        {
            await stream.WriteAsync(bytes, token);
            // The result reports the byte count and the lowercase hex SHA-256 of exactly the bytes
            // written.
            return new CloudDownloadResult(bytes.LongLength, Convert.ToHexStringLower(SHA256.HashData(bytes)));
        }, cancellationToken);
    }

    /// <summary>Clones the project's repository on first use and fetches its branches afterwards.</summary>
    private async Task<string> FetchAsync(CloudProjectFileSource source, CancellationToken cancellationToken)
    {
        var project = new CloudProject(source.ProjectId, source.Name);
        var git = new Core.Git(client.GitUrl(project), key);
        var directory = Path.Combine(_root, source.ProjectId.ToString("N"));
        await _gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(_root);
            // HashSet.Add returns true only the first time this id is seen.
            if (_cloned.Add(source.ProjectId))
            {
                // A leftover folder for this id is removed so the clone starts into an empty path.
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
                // On failure the id is forgotten, so the next call retries the clone instead of
                // fetching into a missing repository.
                try { await git.RunAsync(_root, true, "clone", "--bare", "--quiet", "--", client.GitUrl(project), directory); }
                catch { _cloned.Remove(source.ProjectId); throw; }
            }
            else await git.RunAsync(directory, true, "fetch", "--quiet", "--prune", client.GitUrl(project), "+refs/heads/*:refs/heads/*");
            return directory;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// For example "boards/x.kicad_pcb" passes, while "a//b", "./a" and "/a" fail; paths are
    /// limited to 1024 characters.
    /// </summary>
    private static bool SafePath(string path) =>
        path.Length is > 0 and <= 1024 && !path.StartsWith('/') && !path.Contains('\\') && !path.Any(char.IsControl)
        && path.Split('/').All(segment => segment is not ("" or "." or ".."));

    public async ValueTask DisposeAsync()
    {
        // Waiting on the gate keeps the deletion from running during a clone or fetch.
        await _gate.WaitAsync();
        try { if (Directory.Exists(_root)) Directory.Delete(_root, true); }
        finally { _gate.Release(); }
    }
}
