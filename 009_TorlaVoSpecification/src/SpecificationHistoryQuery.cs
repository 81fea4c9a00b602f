using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Specification.Transport;

namespace TorlaVo.Specification;

/// <summary>
/// One page request of a workflow's saved-version history: the commit the previous page ended
/// at, the reference hash of the first page, and the fetched draft to read instead of the
/// workflow's own refs.
/// </summary>
public sealed record SpecificationHistoryQuery(
    string? AfterCommit,
    string? ExpectedRefHash,
    SpecificationTrackedDraftIdentity? TrackedSource)
{
    /// <summary>A cursor is an exact commit and comes with the reference hash of the first page.</summary>
    public void Validate(string workflow)
    {
        SpecificationRemoteProtocol.ValidateWorkflow(workflow);
        if (AfterCommit is not null)
        {
            SpecificationRemoteProtocol.ValidateCommit(AfterCommit);
            if (ExpectedRefHash is null)
                throw new ArgumentException("A later history page needs the reference hash of the first.");
        }
        if (ExpectedRefHash is not null && !ArtifactHash.TryParse(ExpectedRefHash, out _))
            throw new ArgumentException("The history reference hash is invalid.");
        TrackedSource?.Validate(workflow);
    }
}

/// <summary>Where the next history page resumes: the reference hash read, and the last commit of a full page.</summary>
public sealed record SpecificationHistoryContinuation(string RefHash, string? NextCommit)
{
    public void Validate()
    {
        if (RefHash?.Length != 71 || !ArtifactHash.TryParse(RefHash, out _))
            throw new InvalidDataException("The saved version history has an invalid reference hash.");
        if (NextCommit is not null)
            SpecificationRemoteProtocol.ValidateCommit(NextCommit);
    }
}
