/*
 * Compares a stored review plan with the current snapshot and produces one status for each check
 * in the preparation guidance. A check needs review when it has no plan item, when its reviewed
 * basis or the guidance has changed, or when one of its sources was replaced or is no longer
 * available.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;
using System.Linq;

namespace TorlaVo.Specification;

public static class SpecificationReviewReport
{
    public static IReadOnlyList<SpecificationReviewStatus> Inspect(
        SpecificationSnapshot snapshot)
    {
        var plan = SpecificationReviewPlan.Read(snapshot);
        var guidance = SpecificationKnowledge.ForPreparation(
            "Requirements architecture evidence acceptance review");
        var basis = SpecificationReviewPlan.Basis(snapshot.Root);
        var sources = SpecificationReviewPlan.AvailableSources(snapshot);
        var selections = new SpecificationSupportingInputScope(snapshot);
        return guidance.Checks.Select(check =>
        {
            // A null plan yields a null item. That makes changed true before plan.Guidance is
            // read.
            var item = plan?.Items.FirstOrDefault(value => value.Id == check.Id);
            var replaced = item?.Sources.Any(source =>
                selections.Replacing(source.Artifact, item.RelatedObjectIds).Count > 0) == true;
            // Guidance is compared as canonical JSON text, so one guidance change marks every
            // check that has a plan item as changed.
            var changed = item is null ||
                              item.ReviewedBasis != basis ||
                              CanonicalDesignJson.Serialize(plan.Guidance) !=
                              CanonicalDesignJson.Serialize(guidance) ||
                              replaced ||
                              item.Sources.Any(source => !sources.Any(artifact =>
                                  SpecificationMeasurement.SameSource(
                                      artifact, source.Artifact)));
            var next = changed
                ? "The design or guidance changed. Review this conclusion again."
                : "Prepared for engineering review. No gate approval has been issued.";
            // These overrides run last, and the replaced message wins because it is assigned after
            // the others. replaced can only be true when an item exists.
            if (item is null) next = "Prepare the rationale, verification plan and source references.";
            if (replaced) next = "A supporting source was replaced or withdrawn. Rebind and review this conclusion; its original source remains in history.";
            return new SpecificationReviewStatus(check, item, item is null || changed, next);
        }).ToArray();
    }
}
