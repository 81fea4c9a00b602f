namespace TorlaVo.Git;

/// <summary>
/// Change state of a single file in the working tree relative to HEAD.
/// </summary>
public enum GitFileStatusKind
{
    Untracked,
    Added,
    Modified,
    Deleted,
    Renamed,
    Conflicted,
}
