/*
 * Validates a placement admission, projects the successor design revision root it describes, then
 * hashes that successor against the current root and its history. The result is either built,
 * carrying the successor, its hash and the hash preimage, or indeterminate, carrying issue codes.
 * Each of the three stages catches the same set of exception types and maps them to its own issue
 * code, so bad input in validation, projection or hashing is reported as a result instead of
 * thrown. Projection runs only after validation has passed, and it reads the admission's
 * operations, plan and placements assuming the shapes that validation checked.
 */
namespace TorlaVo.AI.Ir.Placement;

using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;
using System.Text.Json;

/// <summary>
/// Projects the already-authorized successor without writes or canonical publication.
/// </summary>
internal static class SupportClusterPlacementRevisionBuilder
{
    /// <summary>
    /// Issue codes name the stage that failed: admission validation, successor projection, or
    /// successor hashing.
    /// </summary>
    internal const string IssueAdmissionInvalid = "placement-revision-admission-invalid";
    internal const string IssueProjectionInvalid = "placement-revision-projection-invalid";
    internal const string IssueSuccessorInvalid = "placement-revision-successor-invalid";

    internal static SupportClusterPlacementRevisionBuildResult Build(
        SupportClusterPlacementAdmissionModel admission)
    {
        SupportClusterPlacementAdmissionIntegrityResult integrity;
        try
        {
            integrity = SupportClusterPlacementAdmission.ValidateModel(admission);
        }
        catch (Exception exception) when (IsExpectedCallerDefect(exception))
        {
            return Indeterminate(IssueAdmissionInvalid);
        }

        // A rejected admission reports the admission code first, followed by every issue code the
        // validator produced.
        if (!integrity.IsValid || admission is null)
        {
            return SupportClusterPlacementRevisionBuildResult.Indeterminate(
                [IssueAdmissionInvalid, .. integrity.IssueCodes]);
        }

        DesignRevisionRoot successor;
        try
        {
            // The strict plan is requested only after the integrity result is known to be valid.
            successor = ProjectSuccessor(admission, integrity.RequireStrictPlan());
        }
        catch (Exception exception) when (IsExpectedCallerDefect(exception))
        {
            return Indeterminate(IssueProjectionInvalid);
        }

        try
        {
            // The preimage and the hash are produced by separate calls on the same inputs.
            byte[] preimage = DesignRevisionHasher.GetCanonicalSuccessorPreimage(
                admission.CurrentRoot,
                successor,
                admission.CurrentRootHistory);
            DesignRevisionHash hash = DesignRevisionHasher.ComputeSuccessor(
                admission.CurrentRoot,
                successor,
                admission.CurrentRootHistory);
            // The hash is accepted only if hashing the preimage reproduces it, so the returned
            // preimage and hash always agree.
            if (ArtifactHash.Compute(preimage) != hash.Value)
            {
                return Indeterminate(IssueSuccessorInvalid);
            }

            return SupportClusterPlacementRevisionBuildResult.Built(successor, hash, preimage);
        }
        catch (Exception exception) when (IsExpectedCallerDefect(exception))
        {
            return Indeterminate(IssueSuccessorInvalid);
        }
    }

    private static DesignRevisionRoot ProjectSuccessor(
        SupportClusterPlacementAdmissionModel admission,
        SupportClusterPlacementPlanArtifact strictPlan)
    {
        DesignRevisionRoot source = admission.CurrentRoot;
        // Only the first operation of the change set is read, as a placement-plan application.
        ApplyPlacementPlanPayload payload = ((ApplyPlacementPlanOperation)admission.ChangeSet.Operations[0]).Payload;
        SupportClusterPlannedConstraint planned = strictPlan.Document.Body.PlannedConstraints.Single();
        // Sorting by the ordinal part id string keeps order indices deterministic: parts "P2" and
        // "P1" get indices 1 and 0 whatever their input order.
        SupportClusterPlacementResultCreation[] creations = admission.ResultCreations
            .OrderBy(result => result.PartId.ToString(), StringComparer.Ordinal)
            .ToArray();
        // Maps each part to the placement being replaced. A duplicate part throws from
        // ToDictionary and is reported as a projection failure.
        Dictionary<DesignPartId, PlacementIntent> replacedPlacementsByPart = payload.ReplacedResultObjectIds
            .Select(replacedResultId => source.PhysicalDesignPlan.Placements.Single(placement => placement.Id == replacedResultId))
            .ToDictionary(placement => placement.PartId);
        // A part with a replaced placement keeps that placement's constraint ids, plus the planned
        // one, deduplicated and ordinally sorted. For example, old [c2] with planned c1 gives [c1,
        // c2]. A part with no replaced placement gets only the planned constraint.
        PlacementIntent[] resultPlacements = creations
            .Select((result, index) => new PlacementIntent(
                new DesignPlacementId(result.Creation.ExpectedDerivedId),
                result.PartId,
                null,
                planned.Constraint.Side,
                "orthogonal",
                index,
                false,
                replacedPlacementsByPart.TryGetValue(result.PartId, out PlacementIntent? replacedPlacement)
                    ? replacedPlacement.ConstraintIds
                        .Append(planned.Constraint.ConstraintId)
                        .Distinct()
                        .OrderBy(constraintId => constraintId.ToString(), StringComparer.Ordinal)
                        .ToArray()
                    : [planned.Constraint.ConstraintId],
                null))
            .ToArray();

        IdentityRegistry registry = source.IdentityRegistry;
        // Registers derived identities for the plan, then the plan input, then each result
        // placement in sorted part order.
        foreach (CreationBinding creation in new[] { payload.PlanCreation, payload.PlanInputCreation }.Concat(
            creations.Select(result => result.Creation)))
        {
            registry = registry.Register(IdentityBinding.CreateDerived(
                creation.ExpectedDerivedId,
                creation.CreationScope,
                creation.CreationKey));
        }

        // When a previous plan is replaced, its id is removed from the registry together with the
        // new plan's derived id.
        if (payload.ReplacedPlanId is DesignPlacementPlanId replacedPlanId)
        {
            registry = registry.Remove(replacedPlanId.Value, payload.PlanCreation.ExpectedDerivedId);
        }

        Dictionary<DesignPartId, StableDesignId> resultIdsByPart = creations.ToDictionary(
            result => result.PartId,
            result => result.Creation.ExpectedDerivedId);
        foreach (DesignPlacementId replacedResultId in payload.ReplacedResultObjectIds)
        {
            PlacementIntent replacedPlacement = source.PhysicalDesignPlan.Placements
                .Single(placement => placement.Id == replacedResultId);
            // Pairs each replaced placement with the new result for the same part. A part with no
            // new result throws KeyNotFoundException, reported as a projection failure.
            StableDesignId derivedId = resultIdsByPart[replacedPlacement.PartId];
            registry = registry.Remove(replacedResultId.Value, derivedId);
        }

        PhysicalDesignPlan plan = source.PhysicalDesignPlan;
        HashSet<DesignPlacementId> replacedResultIds = payload.ReplacedResultObjectIds.ToHashSet();
        // Unreplaced placements keep their order, new results follow them, and the admission's
        // approved plan replaces the old one.
        var successorPlan = new PhysicalDesignPlan(
            plan.SchemaId,
            plan.SchemaVersion,
            plan.BoardSetup,
            plan.Regions,
            [
                .. plan.Placements.Where(placement => !replacedResultIds.Contains(placement.Id)),
                .. resultPlacements
            ],
            admission.ApprovedPlan,
            plan.RoutingIntents,
            plan.ApprovedRoutingPlan,
            plan.Zones,
            plan.ExtensionData);
        // The successor advances the revision by one and links back to the source revision and the
        // admission's current revision hash. Its authoritative inputs gain the plan input.
        return new DesignRevisionRoot(
            source.SchemaId,
            source.SchemaVersion,
            source.PackageId,
            source.Revision + 1,
            source.Revision,
            admission.CurrentRevisionHash,
            source.DesignContract,
            registry,
            source.LogicalDesignGraph,
            source.ConstraintSet,
            successorPlan,
            source.TraceGraph,
            [.. source.AuthoritativeInputs, admission.PlanInput],
            source.GenerationPolicyInputs,
            source.ExtensionData);
    }

    /// <summary>
    /// Exceptions of any other type are not caught and propagate out of Build.
    /// </summary>
    private static bool IsExpectedCallerDefect(Exception exception) =>
        exception is ArgumentException or InvalidOperationException or KeyNotFoundException
            or FormatException or OverflowException or JsonException or NotSupportedException;

    private static SupportClusterPlacementRevisionBuildResult Indeterminate(string issueCode) =>
        SupportClusterPlacementRevisionBuildResult.Indeterminate([issueCode]);
}
