using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

/// <summary>
/// Checks a downloaded Companion package against its release before anything is extracted: exact
/// size and SHA-256, a KiCad PCM layout (metadata.json, plugins/, resources/) with safe relative
/// entry names, bounded sizes, and metadata naming this package and release version.
/// </summary>
public static class AddInPackageValidator
{
    private const int MaximumEntries = 10000;
    private const long MaximumEntryBytes = 256L * 1024 * 1024;
    private const long MaximumExpandedBytes = 1024L * 1024 * 1024;

    public static async Task<AddInPackageInspection> ValidateAsync(string archivePath, AddInRelease release, CancellationToken cancellationToken = default)
    {
        RequireNoReparsePoints(archivePath);
        await using var stream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        if (stream.Length != release.SizeBytes) throw AddInReleaseClient.IntegrityFailure();
        var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        if (!string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase)) throw AddInReleaseClient.IntegrityFailure();
        stream.Position = 0;
        try
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            if (zip.Entries.Count > MaximumEntries) throw AddInReleaseClient.IntegrityFailure();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long expanded = 0;
            string? metadata = null;
            foreach (var entry in zip.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = entry.FullName;
                var segments = name.TrimEnd('/').Split('/');
                if (name.Length == 0 || name.Contains('\\') || name.Contains(':') || Path.IsPathRooted(name) ||
                    segments.Any(segment => segment is "" or "." or "..") || !names.Add(name.TrimEnd('/')) ||
                    !(name == "metadata.json" || name.StartsWith("plugins/", StringComparison.Ordinal) || name.StartsWith("resources/", StringComparison.Ordinal)) ||
                    entry.Length > MaximumEntryBytes || (expanded += entry.Length) > MaximumExpandedBytes)
                    throw AddInReleaseClient.IntegrityFailure();
                if (name == "metadata.json")
                {
                    using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
                    metadata = (await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false)).TrimStart('\uFEFF');
                }
            }
            if (metadata is null || !names.Contains("plugins/plugin.json") || !names.Contains("plugins/bin/TorlaVoKiCADPlugin.exe") ||
                !names.Any(name => name.StartsWith("resources/", StringComparison.Ordinal)))
                throw AddInReleaseClient.IntegrityFailure();
            using var document = JsonDocument.Parse(metadata, new JsonDocumentOptions { MaxDepth = 16 });
            AddInReleaseClient.RequireUniqueProperties(document.RootElement);
            var root = document.RootElement;
            if (root.GetProperty("identifier").GetString() != "com.torlavo.kicad" ||
                !root.GetProperty("versions").EnumerateArray().Any(version => version.GetProperty("version").GetString() == release.Version))
                throw AddInReleaseClient.IntegrityFailure();
            return new AddInPackageInspection(expanded, metadata);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw AddInReleaseClient.IntegrityFailure();
        }
    }

    /// <summary>
    /// Refuses a path when it, or any existing folder above it, is a symbolic link, junction or
    /// other reparse point. Parts that do not exist yet are allowed.
    /// </summary>
    public static void RequireNoReparsePoints(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
            if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new PluginException("Linked folders are not supported for add-in updates.");
    }
}
