/*
 * Restores a saved circuit preparation against a frozen plan in two stages. ReadRecorded
 * round-trips the record through export and read, checks that it belongs to the plan's identity,
 * package and revision, and checks that each visual maps to a readable page fact. When a design
 * configuration is saved, it rebuilds that configuration from its parts, nets and the retained
 * facts and requires the result to hash to the reviewed value. ReopenAsync runs that validation
 * first, then rereads document facts from the baseline snapshot and symbol or footprint facts from
 * the library, and re-inspects the proposal's connections through the workflow service.
 */
using System.Text.Json;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.Library;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>
/// Restores one saved preparation from its own retained facts.  Opening never
/// silently substitutes a new upstream answer for the bytes that were inspected
/// when the frozen plan was first prepared.
/// </summary>
public static class SpecificationCircuitRestore
{
    public static async Task<SpecificationCircuitExploration> ReopenAsync(
        SpecificationCircuitRecord record,
        SpecificationRunPlanView plan,
        LibraryService library,
        CancellationToken token = default)
    {
        // Validation runs before any source is read, so a record for another plan throws without
        // touching documents or the library.
        var recorded = ReadRecorded(record, plan);
        var facts = recorded.Facts.ToList();
        var documents = new SpecificationCircuitDocuments(plan.Baseline.Snapshot, null, null);
        // Distinct reads each lookup once even when several facts share it; image lookups are
        // excluded and keep their recorded facts.
        foreach (var lookup in facts.Select(fact => fact.Lookup)
                     .Where(lookup => SpecificationDocumentExploration.IsDocumentLookup(lookup)
                                      && lookup.Kind != "document-image")
                     .Distinct()
                     .ToArray())
        {
            // A page fact that backs a retained visual is left as recorded, so the fact that
            // ReadRecorded matched to that visual stays the same one.
            if (lookup.Kind == "document-page"
                && recorded.Visuals?.Any(visual => visual.Image.SourceHash == lookup.SourceHash
                                                   && visual.Image.Page == lookup.Page) == true)
                continue;
            var refreshed = documents.Read(lookup, token);
            // Every fact with an equal lookup is replaced, not only the first, so duplicate facts
            // stay consistent.
            for (var index = 0; index < facts.Count; index++)
                if (facts[index].Lookup == lookup)
                    facts[index] = refreshed;
        }

        foreach (var lookup in facts.Select(fact => fact.Lookup)
                     .Where(lookup => lookup.Kind is "symbol" or "footprint")
                     .Distinct()
                     .ToArray())
        {
            // Symbol and footprint facts come from the current library, one awaited read per
            // distinct lookup.
            var refreshed = await SpecificationCircuitLibrary
                .ReadAsync(library, lookup, token)
                .ConfigureAwait(false);
            for (var index = 0; index < facts.Count; index++)
                if (facts[index].Lookup == lookup)
                    facts[index] = refreshed;
        }

        SpecificationCircuitProposal? proposal = null;
        // The proposal from ReadRecorded still carries the saved review; here its connections are
        // replaced by a fresh inspection of the saved design.
        if (recorded.Proposal is not null)
        {
            // Rebuilding through the ordinary workflow service recreates the
            // reviewed connections from the saved design.
            var workflow = recorded.Proposal.CreateWorkflow();
            var connections = await NamedConnectionReviewService.InspectAsync(
                workflow,
                library,
                token).ConfigureAwait(false);
            proposal = new SpecificationCircuitProposal(workflow.Spec, connections);
        }

        // A cancel that arrives after the last awaited call still stops a partly refreshed result
        // from being returned.
        token.ThrowIfCancellationRequested();
        // Fields other than Proposal and Facts carry over unchanged from the validated record.
        return recorded with
        {
            Proposal = proposal,
            Facts = facts.AsReadOnly()
        };
    }

    /// <summary>
    /// Reads the exact retained conversation without refreshing any source
    /// byte.  Local restore supplements this with current shared parts.
    /// </summary>
    public static SpecificationCircuitExploration ReadRecorded(
        SpecificationCircuitRecord record,
        SpecificationRunPlanView plan)
    {
        // Serialize and read the complete value first.  The caller must never
        // receive a "restored" record whose source evidence was partly
        // normalized or discarded before validation failed.
        record = SpecificationCircuitRecord.Read(record.Export());
        // Both checks throw the same message, whether the plan identity differs or an exchange
        // names another package or revision; a record with no exchanges passes the second check.
        if (record.Plan != plan.Identity)
            throw new InvalidOperationException(
                "This preparation belongs to another frozen plan or specification source.");
        if (record.Exchanges.Any(exchange =>
                exchange.Request.PackageId != plan.Baseline.Snapshot.Root.PackageId
                || exchange.Request.RevisionHash != plan.Baseline.Snapshot.RevisionHash))
            throw new InvalidOperationException(
                "This preparation belongs to another frozen plan or specification source.");
        // Any exception from resolving the origin against the plan propagates unchanged.
        record.Origin?.Resolve(plan);

        var facts = record.Facts.ToList();
        foreach (var visual in record.Visuals ?? [])
        {
            // Every retained visual must name exactly one page fact whose
            // source is still readable in the frozen snapshot.
            var page = new SpecificationDocumentExploration(facts, null, null, null).Pages.Single(
                page => page.FactHash == visual.PageHash);
            SpecificationReadableDocuments.Require(plan.Baseline.Snapshot, page.Page.Source, null);
        }

        SpecificationCircuitProposal? proposal = null;
        DesignSpec? saved = null;
        if (record.Configuration is { } configuration)
        {
            // A JSON null configuration deserializes to null and is reported as missing setup.
            saved = JsonSerializer.Deserialize<DesignSpec>(
                        configuration,
                        SpecificationCircuitAssistant.JsonOptions)
                    ?? throw new InvalidDataException("The saved preparation has no design setup.");
            // First check: the saved configuration itself must match the hash that was reviewed.
            if (SpecificationRunBinding.ConfigurationHash(saved) != record.Review.ConfigurationHash)
                throw new InvalidDataException(
                    "The saved circuit configuration disagrees with its retained review.");

            // Any functional block aborts the restore, because rebuilding works only from plain
            // parts and nets.
            var extraction = SpecPartExtractor.Extract(saved);
            if (extraction.Blocks.Count != 0)
                throw new InvalidDataException(
                    "Expand functional blocks before restoring component preparation.");

            // The setup is rebuilt from the saved choices plus the retained facts, so the second
            // hash check proves the saved design is reproducible from this conversation.
            var rebuilt = SpecificationCircuitAssistant.CreateConfiguration(
                new SpecificationCircuitSetup(
                    saved.BoardFamily,
                    saved.PowerSource,
                    saved.AssemblyStyle,
                    extraction.Parts,
                    extraction.Nets,
                    saved.RailAssumptions),
                facts);
            if (rebuilt.AdditionalRequirements.Count != saved.AdditionalRequirements.Count)
                throw new InvalidDataException(
                    "The saved setup contains additional requirements that need a separate review.");
            // Counts were already checked to be equal, so indexing the saved list is in range; Ids
            // are copied by position before hashing.
            for (var index = 0; index < rebuilt.AdditionalRequirements.Count; index++)
                rebuilt.AdditionalRequirements[index].Id = saved.AdditionalRequirements[index].Id;
            if (SpecificationRunBinding.ConfigurationHash(rebuilt) != record.Review.ConfigurationHash)
                throw new InvalidDataException(
                    "The saved setup contains choices unsupported by this circuit conversation. Its original bytes remain available.");

            // The proposal keeps the saved configuration, not the rebuilt copy, with the retained
            // review.
            proposal = new SpecificationCircuitProposal(saved, record.Review);
        }

        // The result uses the round-tripped record's values and a new read-only copy of the facts.
        return new SpecificationCircuitExploration(
            record.Plan,
            record.Message,
            record.Questions,
            proposal,
            facts.AsReadOnly(),
            record.Exchanges,
            record.Research)
        {
            RecordSchema = record.Schema,
            Visuals = record.Visuals,
            Origin = record.Origin,
            Chapter = record.Chapter
        };
    }
}
