using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>One requirement whose current statement a restoration replaces with its saved wording.</summary>
public sealed record SpecificationRestoredRequirement(StableDesignId ObjectId, string Current, string Restored);
