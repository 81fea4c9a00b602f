namespace TorlaVo.Specification;

/// <summary>A frozen baseline as read back: its pinned identity, its saved record and the
/// specification content it froze.</summary>
public sealed record SpecificationBaselineView(
    SpecificationBaselineIdentity Identity,
    SpecificationBaselineRecord Record,
    SpecificationSnapshot Snapshot);
