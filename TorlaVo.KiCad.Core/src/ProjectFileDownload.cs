namespace TorlaVo.KiCad.Core;

/// <summary>
/// Saves a download to a chosen file through a temporary file in the same folder, so the
/// destination holds either its old content or the complete new content, never a partial write.
/// </summary>
public static class ProjectFileDownload
{
    public static async Task<CloudDownloadResult> SaveAsync(
        string destination,
        Func<Stream, CancellationToken, Task<CloudDownloadResult>> write,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        ArgumentNullException.ThrowIfNull(write);
        var target = Path.GetFullPath(destination);
        var directory = Path.GetDirectoryName(target) ?? throw new PluginException("Choose a file inside an existing folder.");
        if (!Directory.Exists(directory)) throw new PluginException("Choose a file inside an existing folder.");
        var temporary = Path.Combine(directory, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            CloudDownloadResult result;
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                result = await write(stream, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, target, overwrite: true);
            return result;
        }
        finally
        {
            // After a successful move the temporary name no longer exists; after a failure it is
            // removed so no partial file is left behind.
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
