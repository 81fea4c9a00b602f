using TorlaVo.Core.Design;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.Specification;

/// <summary>
/// Review evidence a user is about to capture: what it is and where it was found, the statement it
/// supports or contradicts, the source file's name and exact bytes, the linked objects, and when it
/// was reviewed.
/// </summary>
public sealed record SpecificationEvidenceInput(
    string Title,
    string Locator,
    string Statement,
    string Outcome,
    IReadOnlyList<string> RelatedObjectIds,
    string FileName,
    byte[] Content,
    CanonicalInstant ReviewedAt);

/// <summary>
/// One captured evidence record as read back from a revision, with its typed review metadata, its
/// source attachment, and whether it needs review because its intent or sources changed since.
/// </summary>
public sealed record SpecificationEvidenceView(
    EvidenceRecord Record,
    string Title,
    string Locator,
    string Statement,
    string Outcome,
    string Reviewer,
    ArtifactRef Source,
    bool NeedsReview)
{
    /// <summary>Titles of the source replacements that affect this evidence's source or linked objects.</summary>
    public IReadOnlyList<string> SourceUpdates { get; init; } = [];

    /// <summary>The captured source's original file name.</summary>
    public string FileName => Record.Results.Single(result => result.ResultId == "file-name" && result.ValueKind == "text").TextValue!;
}
