using TorlaVo.Core.Design.Artifacts;

namespace TorlaVo.Specification;

/// <summary>A frozen baseline: its tag, the tag object it pointed at, and the metadata and content commits it names.</summary>
public sealed record SpecificationBaselineIdentity(string TagName, string TagObjectId, string MetadataCommit, string ContentCommit);

/// <summary>One file a baseline depends on, by relative path and content hash.</summary>
public sealed record SpecificationBaselineDependency(string Path, ArtifactHash ContentHash);

/// <summary>A run request saved for one run identity at one commit.</summary>
public sealed record SpecificationRunPlanIdentity(Guid RunId, string CommitId);

/// <summary>A saved research checkpoint: the investigation identity and the commit holding it.</summary>
public sealed record SpecificationResearchCheckpointIdentity(Guid Id, string CommitId);

/// <summary>A saved intake conversation checkpoint: the conversation identity and the commit holding it.</summary>
public sealed record SpecificationIntakeCheckpointIdentity(Guid ConversationId, string CommitId);

/// <summary>A fetched draft: the ref it was fetched under and the commit that ref targeted.</summary>
public sealed record SpecificationTrackedDraftIdentity(string Reference, string CommitId)
{
    /// <summary>
    /// Checks the identity names a remote-tracking draft of this workflow under a remote name,
    /// at an exact commit.
    /// </summary>
    public void Validate(string workflow)
    {
        Transport.SpecificationRemoteProtocol.ValidateWorkflow(workflow);
        Transport.SpecificationRemoteProtocol.ValidateCommit(CommitId);
        const string remotes = "refs/remotes/";
        var suffix = "/spec-drafts/" + workflow;
        if (Reference is not { Length: > 0 and <= 512 } || !Reference.StartsWith(remotes, StringComparison.Ordinal) ||
            !Reference.EndsWith(suffix, StringComparison.Ordinal) || Reference.Length <= remotes.Length + suffix.Length)
            throw new ArgumentException("The fetched draft belongs to a different workflow.", nameof(Reference));
    }
}
