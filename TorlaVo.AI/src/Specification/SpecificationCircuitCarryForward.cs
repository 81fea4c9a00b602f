/*
 * Builds the first, unreplied record for a new plan revision from a previously saved circuit
 * record. The carry review is rebuilt from its source, target and origin evidence hash. The saved
 * record is checked against the source. Document-search facts are re-read against the target's
 * baseline snapshot. The result is checked against the target and returned after an export/read
 * round trip.
 */
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>Creates the unreplied opening record for a reviewed plan revision.</summary>
public static class SpecificationCircuitCarryForward
{
    /// <summary>Copies prior clauses as capped unresolved facts without presenting them as new evidence.</summary>
    public static SpecificationCircuitRecord Create(SpecificationCircuitCarryReview review)
    {
        // The review is rebuilt from its parts instead of using the object that was passed in
        // as-is.
        review = SpecificationCircuitCarryReview.Create(
            review.Source, review.Target, review.Origin.EvidenceHash);
        var source = review.Saved.Record;
        SpecificationCircuitRestore.ReadRecorded(source, review.Source);
        SpecificationCircuitDocuments documents = new(
            review.Target.Baseline.Snapshot, null, null);
        // Only facts from "document-search" lookups are looked up again. All other facts are
        // copied unchanged.
        var facts = source.Facts.Select(fact => fact.Lookup.Kind == "document-search"
            ? documents.Read(fact.Lookup)
            : fact).ToArray();
        SpecificationCircuitRecord opening = new(
            "torlavo.specification.circuit-exploration.v13",
            review.Target.Identity,
            "Earlier findings carried into this frozen plan. Recheck their relevance and investigate the remaining questions before proposing components.",
            source.Questions, null,
            null, facts, Array.Empty<SpecificationCircuitExchange>(),
            source.Conversation, source.Research)
        {
            Visuals = source.Visuals,
            Origin = review.Origin
        };

        SpecificationCircuitRestore.ReadRecorded(opening, review.Target);
        // Exporting and reading back returns the record in the same form as a reloaded one.
        return SpecificationCircuitRecord.Read(opening.Export());
    }
}
