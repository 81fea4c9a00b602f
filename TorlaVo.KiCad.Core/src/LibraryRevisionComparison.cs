namespace TorlaVo.KiCad.Core;

/// <summary>
/// Describes the differences found between two component revisions.
/// </summary>
public sealed record LibraryRevisionComparison(
    Guid OldComponentId,
    Guid OldRevisionId,
    Guid NewComponentId,
    Guid NewRevisionId,
    bool EngineeringChanged,
    IReadOnlyList<LibraryRevisionDifference> Differences);
