using System.Security.Cryptography;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Holds the installed asset files of verified packages open for reading, sharing them only with
/// other readers, so they cannot be replaced or changed while a design transaction relies on them.
/// </summary>
public sealed class LibraryPackageReadLease : IAsyncDisposable
{
    private readonly List<FileStream> _files;

    private LibraryPackageReadLease(List<FileStream> files) => _files = files;

    /// <summary>
    /// Opens every asset under the project and checks its size and SHA-256 through the open handle.
    /// </summary>
    public static async Task<LibraryPackageReadLease> AcquireAsync(string projectDirectory, IReadOnlyList<VerifiedLibraryPackage> packages, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(packages);
        var root = LibraryProjectFiles.Root(projectDirectory);
        var files = new List<FileStream>();
        var lease = new LibraryPackageReadLease(files);
        try
        {
            foreach (var asset in packages.SelectMany(static package => package.Package.Assets))
            {
                var path = LibraryProjectFiles.Within(root, asset.ProjectRelativePath);
                FileStream stream;
                try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, useAsync: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw LibraryPinnedProjectLibraries.Mismatch(); }
                files.Add(stream);
                if (stream.Length != asset.SizeBytes || Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)) != asset.PlainSha256)
                    throw LibraryPinnedProjectLibraries.Mismatch();
            }
            return lease;
        }
        catch
        {
            await lease.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var file in _files) await file.DisposeAsync().ConfigureAwait(false);
        _files.Clear();
    }
}
