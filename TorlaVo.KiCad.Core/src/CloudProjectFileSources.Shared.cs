/*
 * Records for cloud project file sources (release, repository or draft) and file entries, with a
 * display label built per source kind.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core;

public sealed record CloudProjectFileSource(
    CloudProjectFileSourceKind Kind,
    Guid ProjectId,
    int Id,
    string Name,
    string? Version = null,
    int? RevisionNumber = null,
    string? Commit = null,
    string? Branch = null)
{
    /// <summary>
    /// Any kind besides Release or Repository labels as a draft; Name shows only when it differs
    /// from Version, and a Commit such as "abcdef1234" shortens to "abcdef12".
    /// </summary>
    public string DisplayName => Kind switch
    {
        CloudProjectFileSourceKind.Release => "Release " + Version + (Name != Version ? " · " + Name : ""),
        CloudProjectFileSourceKind.Repository => "Repository · " + (Branch ?? "default branch") + (Commit is { Length: >= 8 } ? " · " + Commit[..8] : ""),
        _ => "Draft · " + Name + (RevisionNumber is { } revision ? $" · revision {revision}" : "")
    };

    public override string ToString() => DisplayName;
}

public sealed record CloudProjectFileSources(IReadOnlyList<CloudProjectFileSource> Sources, bool DraftsUnavailable = false);

/// <summary>
/// System.Text.Json deserialization fails if any of the four required properties is absent, while
/// BlobId may be omitted.
/// </summary>
public sealed record CloudProjectFile(
    [property: JsonRequired] int Id,
    [property: JsonRequired] string FileName,
    [property: JsonRequired] long FileSize,
    [property: JsonRequired] string ContentType,
    string? BlobId = null);
