using TorlaVo.Specification;

namespace TorlaVo.Git.Design;

/// <summary>
/// The tracked CAD sources read from their bound project paths at one branch commit: the report
/// that checked them against the retained sources, and the captured bytes by source name.
/// </summary>
internal sealed record TrackedCadCapture(
    SpecificationCadTrackingReport Report,
    IReadOnlyDictionary<string, byte[]> Files);
