namespace TorlaVo.Git;

/// <summary>
/// Describes the change state of a single file in the working tree,
/// with a separate flag indicating whether the change is staged in the index.
/// </summary>
/// <param name="FilePath">
/// Repository-relative path of the file using forward-slash separators
/// (e.g. "Projects/MyBoard/MyBoard.PcbDoc").
/// </param>
/// <param name="Status">The working-tree change state (modified, added, deleted, etc.).</param>
/// <param name="IsStaged">
/// True if the change has been staged in the Git index (<c>git add</c>);
/// false if it exists only in the working tree.
/// </param>
public sealed record GitFileStatus(
    string FilePath,
    GitFileStatusKind Status,
    bool IsStaged);
