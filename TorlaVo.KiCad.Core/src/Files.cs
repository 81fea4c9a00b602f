using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Path and file helpers shared by the stores: contained paths, link detection, hashing and
/// atomic JSON writes.
/// </summary>
public static class Files
{
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Lowercase hexadecimal SHA-256 of the text's UTF-8 bytes.
    /// </summary>
    public static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The full path of relative under root; a path that leaves root (or is root itself) throws.
    /// </summary>
    public static string Within(string root, string relative)
    {
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        string path = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!path.StartsWith(fullRoot + Path.DirectorySeparatorChar, PathComparison))
            throw new PluginException("The path leaves its folder.");
        return path;
    }

    public static bool SamePath(string? first, string? second) =>
        !string.IsNullOrEmpty(first) && !string.IsNullOrEmpty(second) && string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)), PathComparison);

    /// <summary>
    /// True for a symbolic link, junction or other reparse point; false when nothing is there.
    /// </summary>
    public static bool IsLink(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        return info.LinkTarget is not null || info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint);
    }

    /// <summary>
    /// Writes through a sibling temporary file and a replacing move, so readers see the old or
    /// the new content, never a partial file.
    /// </summary>
    public static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value, Indented));
            File.Move(temporary, path, true);
        }
        finally { File.Delete(temporary); }
    }

    private static readonly JsonSerializerOptions Indented = new(CloudTransport.Json) { WriteIndented = true };
}
