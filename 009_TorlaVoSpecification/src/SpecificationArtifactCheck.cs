using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>One check of a saved CAD file against the frozen specification: what was expected,
/// what was found, and the specification objects the check is about.</summary>
public sealed record SpecificationArtifactCheck(
    string Id,
    string Label,
    string Status,
    string Expected,
    string Actual,
    IReadOnlyList<StableDesignId> Objects);
