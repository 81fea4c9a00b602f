using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// A requirement accepted from a discussion of a captured source page: the requirement, the review
/// that accepted it, the accepted wording, the retained discussion, and whether the requirement
/// changed since.
/// </summary>
public sealed record SpecificationDocumentIntakeLink(
    StableDesignId ObjectId,
    string ReviewPath,
    string Text,
    SpecificationDocumentDiscussion Discussion,
    bool ChangedSinceAcceptance);
