/*
 * Asks the intake model to draft pin functions for one device from one to four pages or text
 * segments of a source document. It checks the query, finds the document's evidence record and the
 * part, and reads each page in turn. It then packs the part's pins and the page facts into a
 * versioned request. The model's reply becomes a SpecificationPinCapabilityDraft and is checked
 * against the snapshot before it is returned.
 */
using TorlaVo.Core.Design.Circuit;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Specification;
namespace TorlaVo.AI.Specification;
public static class SpecificationPinCapabilityAssistant
{
    public static async Task<SpecificationPinCapabilityDraft> DraftAsync(ISpecificationIntakeModel model, SpecificationSnapshot snapshot, SpecificationPinDraftQuery query, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Rejects a null page list, fewer than one or more than four pages, and repeats, e.g. [3,
        // 3].
        if (query.Pages is null || query.Pages.Count is < 1 or > 4 || query.Pages.Distinct().Count() != query.Pages.Count) throw new ArgumentException("Choose one to four distinct physical pages or text segments.");
        var source = SpecificationReadableDocuments.Require(snapshot, query.Document, query.EvidenceHash);
        // Single throws unless exactly one evidence record has the document's evidence hash.
        var evidence = SpecificationEvidence.Read(snapshot).Single(item => item.Record.EvidenceRecordHash.ToString() == source.EvidenceHash);
        var graph = snapshot.Root.LogicalDesignGraph;
        var part = graph.Parts.SingleOrDefault(g => g.Id == query.PartId) ?? throw new ArgumentException("Choose an existing device.");
        var reader = new SpecificationCircuitDocuments(snapshot, source.Document, source.EvidenceHash);
        var pages = new List<SpecificationCircuitFact>();
        // Pages are read one after another on the thread pool, and progress is reported before
        // each read. The facts keep the query's page order.
        foreach (var page in query.Pages) { progress?.Report($"Reading source page or text segment {page}…"); pages.Add(await Task.Run(() => reader.Read(new SpecificationCircuitLookup("document-page", null, null, null, source.Document.Hash, page), cancellationToken), cancellationToken).ConfigureAwait(false)); }
        var input = new SpecificationPinDraftInput(snapshot.Root.PackageId, snapshot.RevisionHash, part.Id, SpecificationPinCapabilities.Basis(snapshot, part.Id), part.BindingPolicy, part.ManufacturerPartNumber, part.GenericPolicy, query.Device, query.Question, source.EvidenceHash, evidence.Source, source.Document, graph.Pins.Where(pin => pin.PartId == part.Id).Select(pin => new SpecificationPinDraftTarget(pin.Id, pin.SymbolPinKey)).ToArray(), pages);
        // The same schema id is given to the request and to the draft built from the reply.
        var request = SpecificationPinCapabilityDraft.CreateRequest(input, "torlavo.specification.pin-capability-draft.v2");
        progress?.Report("Drafting functions from the selected source text…");
        var response = await model.CompleteAsync(request, cancellationToken).ConfigureAwait(false);
        // Cancellation is checked again after the model call, so a cancelled call yields no draft
        // even if the model returned.
        cancellationToken.ThrowIfCancellationRequested();
        var draft = new SpecificationPinCapabilityDraft("torlavo.specification.pin-capability-draft.v2", input, response);
        // The draft is checked against the snapshot it was built from before the caller gets it.
        draft.ValidateSource(snapshot);
        return draft;
    }
}
