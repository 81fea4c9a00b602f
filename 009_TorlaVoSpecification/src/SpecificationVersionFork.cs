using TorlaVo.Core.Design.Serialization;
using TorlaVo.Specification.Transport;

namespace TorlaVo.Specification;

/// <summary>
/// Continues one saved version of a source workflow as the first draft of a new workflow: the
/// source commit and its revision hash, the source draft tip it was chosen at, and the frozen
/// baseline it was chosen through, if any.
/// </summary>
public sealed record SpecificationVersionFork(
    string SourceWorkflow,
    string SourceCommit,
    DesignRevisionHash SourceHash,
    string ExpectedSourceTip,
    string TargetWorkflow,
    SpecificationBaselineIdentity? Baseline)
{
    public void Validate()
    {
        SpecificationRemoteProtocol.ValidateWorkflow(SourceWorkflow);
        SpecificationRemoteProtocol.ValidateWorkflow(TargetWorkflow);
        SpecificationRemoteProtocol.ValidateCommit(SourceCommit);
        SpecificationRemoteProtocol.ValidateCommit(ExpectedSourceTip);
        if (SourceWorkflow == TargetWorkflow)
            throw new ArgumentException("Continue a saved version under a new workflow name.");
        if (!SourceHash.IsKnown)
            throw new ArgumentException("The saved version has no revision hash.");
        if (Baseline is not null)
        {
            if (Baseline.TagName?.StartsWith("spec-baselines/" + SourceWorkflow + "/", StringComparison.Ordinal) != true)
                throw new ArgumentException("The baseline belongs to another workflow.");
            SpecificationRemoteProtocol.ValidateCommit(Baseline.TagObjectId);
            SpecificationRemoteProtocol.ValidateCommit(Baseline.MetadataCommit);
            SpecificationRemoteProtocol.ValidateCommit(Baseline.ContentCommit);
        }
    }
}

/// <summary>The origin file a forked workflow keeps: the operation that created it and its request.</summary>
public sealed record SpecificationVersionForkOrigin(string Schema, Guid OperationId, SpecificationVersionFork Source);
