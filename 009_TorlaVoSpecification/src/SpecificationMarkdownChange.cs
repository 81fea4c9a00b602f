using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// One semantic field changed in an edited specification document: the object it belongs to, the
/// object's kind ("requirement", "question" or a decision), the field's label and its new text.
/// </summary>
public sealed record SpecificationMarkdownChange(StableDesignId ObjectId, string Kind, string Field, string? After);
