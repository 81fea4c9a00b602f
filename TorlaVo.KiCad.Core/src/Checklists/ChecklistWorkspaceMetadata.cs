/*
 * Decides whether a workspace file is checklist metadata that belongs to a project. Such a file is
 * either a project checklist placed directly in ".torlavo/checklists" next to the project file, or
 * a library source copy in its ".sources" subfolder that is named by its SHA-256, or a ".lock" or
 * GUID-tagged ".tmp" companion of either. The file name is reduced to its base ".json" name, and
 * the primary file is read and checked for scope and, for sources, for a matching hash. Only a
 * ".tmp" file falls back to its own content when the primary does not validate. Any listed I/O,
 * path, parse or validation exception yields false.
 */
namespace TorlaVo.KiCad.Core.Checklists;

public static class ChecklistWorkspaceMetadata
{
    public static async Task<bool> IsMetadataAsync(string workspaceRoot, string projectFile, string relativeFile,
        CancellationToken cancellationToken = default)
    {
        if (projectFile is null) return false;
        try
        {
            // Checklists live under ".torlavo/checklists" next to the project file; Files.Within
            // is applied to both paths before comparison.
            var directory = Files.Within(Path.GetDirectoryName(Files.Within(workspaceRoot, projectFile))!, Path.Combine(".torlavo", "checklists"));
            var actualPath = Files.Within(workspaceRoot, relativeFile);
            var relative = Path.GetRelativePath(directory, actualPath).Replace('\\', '/');
            // Rejects files that resolve outside the checklist directory, including the
            // directory's parent itself.
            if (relative == ".." || relative.StartsWith("../", StringComparison.Ordinal) || Path.IsPathRooted(relative)) return false;
            var components = relative.Split('/');
            // Only direct children, or direct children of ".sources", count; deeper nesting
            // returns false on the next line.
            var source = components.Length == 2 && components[0] == ".sources";
            if (components.Length != 1 && !source)
                return false;
            var fileName = components[^1];
            var baseFileName = BaseFileName(fileName);
            if (baseFileName is null) return false;
            // For example "abc.json", "abc.json.lock" and a tmp artifact of "abc.json" all give
            // the stem "abc".
            var stem = baseFileName[..^".json".Length];
            // Source copies are content-addressed, so their stem must itself be a SHA-256 digest.
            if (source && !ChecklistValidator.IsSha256(stem)) return false;
            var primaryFileName = source ? Path.Combine(".sources", baseFileName) : baseFileName;
            var definition = await ReadDefinitionAsync(
                    Files.Within(directory, primaryFileName),
                    cancellationToken)
                .ConfigureAwait(false);
            // A valid primary file also vouches for its lock and tmp companions.
            if (ValidDefinition(definition, source, stem)) return true;
            // A lock file or a plain ".json" file whose primary fails stops here; only a tmp
            // artifact gets checked on its own content.
            if (fileName == baseFileName || !fileName.EndsWith(".tmp", StringComparison.Ordinal)) return false;
            var historical = await ReadDefinitionAsync(actualPath, cancellationToken).ConfigureAwait(false);
            return ValidDefinition(historical, source, stem);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or PluginException or ChecklistValidationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Maps a file name to the ".json" name it belongs to, or to null; for example
    /// "a.json.&lt;32-hex GUID&gt;.tmp" becomes "a.json".
    /// </summary>
    private static string? BaseFileName(string name)
    {
        if (name.EndsWith(".json", StringComparison.Ordinal)) return name;
        if (name.EndsWith(".json.lock", StringComparison.Ordinal)) return name[..^".lock".Length];
        if (!name.EndsWith(".tmp", StringComparison.Ordinal)) return null;
        // Only a well-formed tmp token authorizes historical artifacts.
        var withoutTemp = name[..^".tmp".Length];
        var separator = withoutTemp.LastIndexOf('.');
        // The token after the last dot must be a GUID in "N" form (32 hex digits, no hyphens), and
        // a non-empty prefix must precede it.
        if (separator <= 0 || !Guid.TryParseExact(withoutTemp[(separator + 1)..], "N", out _)) return null;
        var baseName = withoutTemp[..separator];
        return baseName.EndsWith(".json", StringComparison.Ordinal) ? baseName : null;
    }

    private static async Task<(ChecklistDefinition Definition, string Sha256)?> ReadDefinitionAsync(
        string path,
        CancellationToken cancellationToken)
    {
        // Missing files, links and files over 1 MiB (1048576 bytes) give null rather than being
        // read.
        if (!File.Exists(path) || Files.IsLink(path) || new FileInfo(path).Length > 1048576L) return null;
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        // The hash is taken from the same bytes that were parsed, so the two always agree.
        return (ChecklistJson.Parse(bytes), ChecklistJson.Hash(bytes));
    }

    /// <summary>
    /// Source copies need a hash equal to the stem and a library scope; primary files must have
    /// project scope.
    /// </summary>
    private static bool ValidDefinition(
        (ChecklistDefinition Definition, string Sha256)? value,
        bool source,
        string stem) => value is { } valid &&
        (source
            ? valid.Sha256 == stem && valid.Definition.Scope is "global" or "organization" or "user"
            : valid.Definition.Scope == "project");
}
