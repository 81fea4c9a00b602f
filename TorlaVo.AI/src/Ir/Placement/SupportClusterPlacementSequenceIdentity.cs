using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// The identity set one placement step is issued and admitted under, derived from the source
/// revision, board and constraint: plan id, plan and plan-input creations, operation, change set
/// and idempotency key, with the source parts and occupied ids result creations are checked against.
/// </summary>
internal sealed class SupportClusterPlacementSequenceIdentity
{
    private readonly HashSet<DesignPartId> _sourcePartIds;
    private readonly HashSet<StableDesignId> _occupiedIds;

    internal SupportClusterPlacementSequenceIdentity(
        PackageId packageId,
        DesignBoardPlanId boardPlanId,
        DesignRevisionHash currentRevisionHash,
        ArtifactHash sourceBoardHash,
        DesignConstraintId constraintId,
        DesignPlacementPlanId planId,
        CreationBinding planCreation,
        CreationBinding planInputCreation,
        DesignOperationId operationId,
        DesignChangeSetId changeSetId,
        string idempotencyKey,
        IEnumerable<DesignPartId> sourcePartIds,
        IEnumerable<StableDesignId> occupiedIds)
    {
        PackageId = packageId;
        BoardPlanId = boardPlanId;
        CurrentRevisionHash = currentRevisionHash;
        SourceBoardHash = sourceBoardHash;
        ConstraintId = constraintId;
        PlanId = planId;
        PlanCreation = planCreation ?? throw new ArgumentNullException(nameof(planCreation));
        PlanInputCreation = planInputCreation ?? throw new ArgumentNullException(nameof(planInputCreation));
        OperationId = operationId;
        ChangeSetId = changeSetId;
        IdempotencyKey = SupportClusterContractGuards.RequireText(idempotencyKey, nameof(idempotencyKey));
        _sourcePartIds = [.. sourcePartIds ?? throw new ArgumentNullException(nameof(sourcePartIds))];
        _occupiedIds = [.. occupiedIds ?? throw new ArgumentNullException(nameof(occupiedIds))];
    }

    internal PackageId PackageId { get; }
    internal DesignBoardPlanId BoardPlanId { get; }
    internal DesignRevisionHash CurrentRevisionHash { get; }
    internal ArtifactHash SourceBoardHash { get; }
    internal DesignConstraintId ConstraintId { get; }
    internal DesignPlacementPlanId PlanId { get; }
    internal CreationBinding PlanCreation { get; }
    internal CreationBinding PlanInputCreation { get; }
    internal DesignOperationId OperationId { get; }
    internal DesignChangeSetId ChangeSetId { get; }
    internal string IdempotencyKey { get; }

    /// <summary>
    /// One placement-result creation per affected part, scoped under the board plan and keyed by
    /// plan and part. A part outside the source revision, a repeated part, or a derived id that is
    /// already bound or retired is refused.
    /// </summary>
    internal IReadOnlyList<SupportClusterPlacementResultCreation> CreateResultCreations(IReadOnlyList<DesignPartId> partIds)
    {
        ArgumentNullException.ThrowIfNull(partIds);
        if (partIds.Count == 0 || partIds.Distinct().Count() != partIds.Count)
            throw new ArgumentException("Result creations need distinct affected parts.", nameof(partIds));
        var scope = IdentityCreationScope.ForParent(BoardPlanId.Value);
        var creations = new List<SupportClusterPlacementResultCreation>(partIds.Count);
        foreach (var partId in partIds.OrderBy(value => value.ToString(), StringComparer.Ordinal))
        {
            if (!_sourcePartIds.Contains(partId))
                throw new ArgumentException($"Part {partId} is not in the source revision.", nameof(partIds));
            var key = SupportClusterPlacementAdmission.ResultCreationKey(PlanId, partId);
            var resultId = DesignPlacementId.Derive(PackageId, scope, key).Value;
            if (_occupiedIds.Contains(resultId))
                throw new ArgumentException($"The placement result id for part {partId} is already taken.", nameof(partIds));
            creations.Add(new SupportClusterPlacementResultCreation(partId, new CreationBinding("placement", scope, key, resultId)));
        }
        return creations.AsReadOnly();
    }
}
