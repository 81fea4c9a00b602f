/*
 * Collects human-readable review notes for a specification snapshot after a change to the given
 * design objects. Requirements and linked navigation nodes are filtered to the affected ids. The
 * decision, CAD and evidence checks report every item flagged for review, whether or not it is
 * affected. Notes are returned in the order they are gathered.
 */
using TorlaVo.Core.Design.Contracts;
namespace TorlaVo.Specification;
internal static class SpecificationChangeImpact
{
    public static string[] Describe(SpecificationSnapshot after, IEnumerable<StableDesignId> objectIds)
    {
        var affected = objectIds.ToHashSet(); var notes = new List<string>();
        foreach (var requirement in after.Root.DesignContract.Requirements.Where(item => affected.Contains(item.Id.Value)))
        {
            var measurement = SpecificationMeasurement.Read(requirement);
            // A note is added only when a measurement exists and its reviewed wording no longer
            // matches the requirement's current meaning.
            if (measurement is not null && measurement.ReviewedRequirement != SpecificationMeasurement.Meaning(requirement))
                notes.Add("Review numeric intent: " + requirement.Statement);
        }
        // At most 128 linked nodes contribute notes.
        foreach (var node in new SpecificationNavigation(after).Nodes
            .Where(node => node.RelatedRequirementIds.Any(affected.Contains)).Take(128))
            notes.Add("Inspect linked " + node.Kind + ": " + node.Label);
        foreach (var card in SpecificationDecisions.Read(after).Where(card => card.Context?.NeedsReview == true))
            notes.Add("Review changed decision inputs: " + card.Title);
        foreach (var observation in SpecificationCadReconciliation.Inspect(after).Where(item => item.NeedsReview).Select(item => item.Observation))
            notes.Add("Reconcile CAD observation: " + observation.Label + " in " + observation.SourceName);
        foreach (var evidence in SpecificationEvidence.Read(after).Where(item => item.NeedsReview))
            notes.Add("Review evidence against current intent: " + evidence.Title);
        // Ordinal de-duplication keeps the first occurrence, so the earliest notes survive the
        // 256-note cap.
        return notes.Distinct(StringComparer.Ordinal).Take(256).ToArray();
    }
}
