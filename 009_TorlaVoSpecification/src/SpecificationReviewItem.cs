using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>One recorded preparation review: who owns it, the conclusion, how it will be verified and accepted, test access, links, cited sources and the basis it was prepared against.</summary>
public sealed record SpecificationReviewItem(
    string Id,
    string Owner,
    string Conclusion,
    string VerificationMethod,
    string AcceptanceCriteria,
    string TestAccess,
    IReadOnlyList<string> RelatedObjectIds,
    IReadOnlyList<SpecificationReviewSource> Sources,
    ArtifactHash ReviewedBasis);

/// <summary>A source cited by a review item, with where in it to look and what it supports.</summary>
public sealed record SpecificationReviewSource(ArtifactRef Artifact, string Locator, string Support);

/// <summary>The state of one preparation check: its saved item, whether it needs review, and the next step.</summary>
public sealed record SpecificationReviewStatus(SpecificationKnowledgeCheck Check, SpecificationReviewItem? Item, bool NeedsReview, string Next);
