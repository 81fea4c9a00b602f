using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Changes;

/// <summary>A change set proposed against a package revision, with its status and canonical hash.</summary>
public sealed record DesignProposal(string ProposalId, DesignChangeSet ChangeSet, string Status, string? Rationale = null)
{
    public ProposalHash Hash => new(CanonicalDesignJson.ComputeHash(this));
}
