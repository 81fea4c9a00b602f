namespace TorlaVo.Git;

/// <summary>
/// Full metadata for a single commit.
/// </summary>
/// <param name="Sha">Full 40-character object SHA of the commit.</param>
/// <param name="ShortSha">Abbreviated SHA for display.</param>
/// <param name="Author">Author name as recorded in the commit metadata.</param>
/// <param name="Email">Author email address as recorded in the commit metadata.</param>
/// <param name="Date">Commit timestamp including the time zone offset.</param>
/// <param name="MessageShort">First line of the commit message (subject line).</param>
/// <param name="MessageFull">
/// Complete commit message including subject and body.
/// </param>
/// <param name="ParentShas">
/// SHA(s) of the direct parent commit(s). Contains one entry for a normal commit,
/// zero entries for the root commit, and two or more for merge commits.
/// </param>
public sealed record GitCommitInfo(
    string Sha,
    string ShortSha,
    string Author,
    string Email,
    DateTimeOffset Date,
    string MessageShort,
    string MessageFull,
    IReadOnlyList<string> ParentShas);
