namespace TorlaVo.Git;

/// <summary>
/// A lightweight record of a single file that was changed in a commit.
/// Unlike GitDiffEntry, this record does NOT include file content (OldContent/NewContent).
/// </summary>
/// <param name="FilePath">
/// Repository-relative path of the affected file using forward-slash separators (e.g. "Projects/MyBoard/MyBoard.PcbDoc").
/// </param>
/// <param name="ChangeType">Nature of the change.</param>
public sealed record GitCommitFileEntry(
    string FilePath,
    GitChangeType ChangeType);
