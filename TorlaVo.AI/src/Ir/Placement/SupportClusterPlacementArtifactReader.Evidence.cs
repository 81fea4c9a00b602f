using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Placement;

internal static partial class SupportClusterPlacementArtifactReader
{
    /// <summary>
    /// Evidence binds the exact plan it evaluates: the plan id, content hash and body seal, the
    /// plan's own source revision and board plan, and one row per planned constraint naming the
    /// same compiled constraint and selected candidate, with each component's expected pose the
    /// planned pose of its part.
    /// </summary>
    private static bool EvidencePlanBindingMatches(
        SupportClusterPlacementEvidenceBody body,
        SupportClusterPlacementPlanArtifact expectedPlan,
        DesignRevisionHash expectedSourceRevisionHash,
        DesignBoardPlanId expectedBoardPlanId)
    {
        ArgumentNullException.ThrowIfNull(expectedPlan);
        var plan = expectedPlan.Document.Body;
        if (body.PlanId != plan.PlanId
            || body.PlanContentHash != expectedPlan.Artifact.ContentHash
            || body.PlanBodyHash != expectedPlan.Document.BodyHash
            || plan.SourceDesignRevisionHash != expectedSourceRevisionHash
            || plan.BoardPlanId != expectedBoardPlanId
            || body.Constraints.Count != plan.PlannedConstraints.Count)
            return false;
        foreach (var planned in plan.PlannedConstraints)
        {
            var rows = body.Constraints.Where(row => row.ConstraintId == planned.Constraint.ConstraintId).ToArray();
            if (rows.Length != 1) return false;
            var row = rows[0];
            if (!string.Equals(row.SelectedCandidateId, planned.SelectedCandidateId, StringComparison.Ordinal)
                || !CanonicalEquals(row.CompiledConstraint, planned.Constraint)
                || row.Components.Count != planned.Poses.Count)
                return false;
            foreach (var component in row.Components)
            {
                var pose = planned.Poses.SingleOrDefault(value => value.PartId == component.PartId);
                if (pose is null || !CanonicalEquals(component.ExpectedPose, pose)) return false;
            }
        }
        return true;
    }
}
