using TorlaVo.Specification;

namespace TorlaVo.Git.Specification;

public sealed partial class SpecificationGitRepository
{
    private sealed partial record ResearchMetadata
    {
        /// <summary>The list entry of one saved investigation, from its stored metadata alone.</summary>
        public SpecificationResearchSummary Summary(SpecificationResearchCheckpointIdentity identity) =>
            new(Identity: identity, Request: Request, Sequence: Sequence, State: State, ResponsesUsed: ResponsesUsed);
    }
}
