namespace TorlaVo.Git;

/// <summary>
/// A single file-level change within a commit diff, carrying the old and new file content.
/// </summary>
/// <param name="FilePath">
/// Repository-relative path of the affected file using forward-slash separators (e.g. "Projects/MyBoard/MyBoard.prjpcb").
/// For move operations this is the NEW path.
/// </param>
/// <param name="ChangeType">Nature of the change.</param>
/// <param name="OldContent">
/// File content at the parent commit (left side of the diff).
/// </param>
/// <param name="NewContent">
/// File content at the commit itself (right side of the diff).
/// </param>
public sealed record GitDiffEntry(
    string FilePath,
    GitChangeType ChangeType,
    string OldContent,
    string NewContent);
