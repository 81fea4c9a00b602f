namespace TorlaVo.Git;

/// <summary>
/// Nature of a file-level change between two commits.
/// </summary>
public enum GitChangeType
{
    Added,
    Modified,
    Deleted,
    Renamed,
}
