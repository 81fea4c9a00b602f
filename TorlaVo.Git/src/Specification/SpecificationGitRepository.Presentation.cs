/*
 * Static helpers for execution artifacts: ArtifactPath turns a possibly absolute,
 * backslash-separated path into a relative form or null, RequireExecutionBlob takes a size-bounded
 * regular file from a commit, and BlobBytes reads a whole blob.
 */
using LibGit2Sharp;
using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Git.Design;
using TorlaVo.Specification;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository
{
    private static string? ArtifactPath(string path, string project)
    {
        var normalized = path.Replace('\\', '/');
        // A project starting with a drive letter is matched case-insensitively. For example,
        // project C:/repo and path c:\repo\docs\a.md give docs/a.md; only the path's backslashes
        // are converted, not the project's.
        var comparison = project.Length > 1 && project[1] == ':'
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (project.Length > 0 && normalized.StartsWith(project + "/", comparison))
            normalized = normalized[(project.Length + 1)..];
        // Empty segments reject doubled or trailing slashes, and any colon rejects drive-qualified
        // paths that were not stripped.
        return string.IsNullOrWhiteSpace(normalized) ||
               normalized.Length > 1024 ||
               normalized.StartsWith('/') ||
               normalized.Contains(':') ||
               normalized.Any(char.IsControl) ||
               normalized.Split('/').Any(part =>
                   part is "" or "." or ".." or ".git")
            ? null
            : normalized;
    }

    private static Blob RequireExecutionBlob(Commit commit, string path, int limit) =>
        commit.Tree[path] is { Mode: Mode.NonExecutableFile, Target: Blob blob } && blob.Size <= limit
            ? blob
            : throw new InvalidDataException(
                "The recorded execution file is missing, unsupported or too large.");

    private static byte[] BlobBytes(Blob blob)
    {
        using var stream = blob.GetContentStream();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
