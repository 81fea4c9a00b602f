using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>The approved documentation records and preparation checks retrieved for one query, bound to the catalog version and hash.</summary>
public sealed record SpecificationKnowledgeContext(
    string Version,
    ArtifactHash Hash,
    IReadOnlyList<SpecificationKnowledgeRecord> Records,
    IReadOnlyList<SpecificationKnowledgeCheck> Checks);

/// <summary>One approved documentation statement with the conditions it applies under and the sources that support it.</summary>
public sealed record SpecificationKnowledgeRecord(
    string Id,
    string Statement,
    IReadOnlyList<string> Conditions,
    IReadOnlyList<string> RequiredContext,
    IReadOnlyList<SpecificationKnowledgeSource> Sources);

/// <summary>A citation of one documentation source: the source's identity and revision and the cited locator.</summary>
public sealed record SpecificationKnowledgeSource(
    string SourceId,
    string Title,
    string Publisher,
    string Revision,
    string VerifiedOn,
    string? Url,
    string? LocalArtifact,
    string Locator,
    string Support);

/// <summary>One preparation control of a release-gate checklist and the documentation records it rests on.</summary>
public sealed record SpecificationKnowledgeCheck(
    string Id,
    string Checklist,
    string Question,
    string BlockingLevel,
    IReadOnlyList<string> RequiredEvidence,
    string VerificationMethod,
    IReadOnlyList<string> KnowledgeIds);
