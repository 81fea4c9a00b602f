/*
 * Resolves and reads files inside a selected project library directory and refuses symlinks,
 * reparse points and paths that lead out of it. Root fixes the directory, Within maps a relative
 * path under that root, and ReadOptionalAsync reads a bounded file through Within. Hash gives the
 * lowercase hex SHA-256 of bytes.
 */
using System.Security.Cryptography;

namespace TorlaVo.KiCad.Core;

internal static class LibraryProjectFiles
{
    internal static string Root(string directory)
    {
        if (!Path.IsPathFullyQualified(directory)) throw Unsafe();
        // The path is normalized and its trailing separator removed, so a path with or without a
        // final separator gives the same root.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        CheckLinks(root);
        if (!Directory.Exists(root)) throw Unsafe();
        return root;
    }

    internal static string Within(string root, string relative)
    {
        if (!LibraryPackageValidation.SafeRelativePath(relative)) throw Unsafe();
        var path = Path.GetFullPath(Path.Combine(root,
            relative.Replace('/', Path.DirectorySeparatorChar)));
        // The prefix ends in a separator, so a root of C:\lib does not admit C:\library\x, and the
        // root itself never counts as a result.
        if (!path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) throw Unsafe();
        CheckLinks(path);
        return path;
    }

    internal static void CheckLinks(string path)
    {
        // Walks from the path up through every ancestor until GetDirectoryName returns null, and
        // rejects any link or reparse point it finds on the way.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            var file = new FileInfo(current);
            var directory = new DirectoryInfo(current);
            if (file.LinkTarget is not null || directory.LinkTarget is not null ||
                ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0))
                throw Unsafe();
        }
    }

    internal static async Task<byte[]?> ReadOptionalAsync(string root, string relative,
        int maximum, CancellationToken cancellationToken)
    {
        var path = Within(root, relative);
        if (Directory.Exists(path)) throw Unsafe();
        if (!File.Exists(path)) return null;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 65536, useAsync: true);
        // The length is checked before the buffer is allocated.
        if (stream.Length > maximum) throw new PluginException(
            "A local library file exceeds its supported size.");
        var bytes = new byte[checked((int)stream.Length)];
        await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        // A byte that can still be read past the measured length means the file grew during the
        // read.
        if (stream.ReadByte() >= 0) throw Conflict();
        // Links are checked again after the read, because the path could change while the file was
        // open.
        CheckLinks(path);
        return bytes;
    }

    internal static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    internal static PluginException Unsafe() => new("The receiving library directory is unavailable, linked or outside the selected project.",
        errorCode: "library_installation_path_invalid");

    internal static PluginException Conflict() => new("The receiving project library changed. Refresh the install plan before writing.",
        errorCode: "library_installation_conflict");
}
