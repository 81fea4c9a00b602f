/*
 * Runs one user turn of a circuit conversation against a frozen plan, carrying forward the facts,
 * exchanges, visuals, research and proposal of a previous exploration and the owed reads and used
 * responses of a resumed checkpoint. Each loop pass makes the owed reads, saves a boundary, fits a
 * context window, asks the model, and binds the parsed reply's research, visual observations and
 * requested lookups. When the loop ends with research roles, no issues and two responses left, a
 * source review and a complete-answer request follow. The reply's setup is then reviewed into a
 * proposal, issues are appended to the text, and a final boundary with no owed reads is saved. The
 * local functions share the lists, counters and reply declared at the top.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaVo.Core.Library;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

public static partial class SpecificationCircuitAssistant
{
    /// <summary>At most six model responses per user turn, as SystemInstruction tells the model.</summary>
    private const int MaximumResponses = 6;

    /// <summary>
    /// One user turn of the circuit conversation: the library parts the message names are
    /// inspected, then each model response's lookups (and the unrecorded reads and searches its
    /// research queues) are carried out and returned to the model, until a response asks for no
    /// more reads or the response budget is spent. Each research proposal is bound to the inspected
    /// symbols and the exact page passages it cites; a refused proposal leaves the research unchanged
    /// and is returned to the model as an issue. A boundary is saved after the reads of each step and
    /// after each reply, and a resumed checkpoint continues with its owed reads and used responses.
    /// </summary>
    private static async Task<SpecificationCircuitExploration> ExploreCoreAsync(
        ISpecificationIntakeModel model, SpecificationRunPlanView plan, LibraryService library, string message,
        IReadOnlyList<SpecificationConversationMessage> history, SpecificationCircuitExploration? previous,
        IProgress<string>? progress, IProgress<SpecificationCircuitProgress>? findings,
        SpecificationResearchCheckpoint? resumed, Func<SpecificationCircuitBoundary, CancellationToken, Task>? checkpoint,
        Func<SpecificationReadableDocument, int, CancellationToken, Task<SpecificationSourceImage>> render,
        CancellationToken token)
    {
        // model, plan, library and history must be non-null; the other optional arguments are only
        // used behind null checks or null-conditional calls.
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(history);
        if (string.IsNullOrWhiteSpace(message))
            throw new ArgumentException("Ask a question about the circuit.", nameof(message));
        // Since && binds tighter than ||, each clause tests its own object: a previous exploration
        // or a resumed checkpoint whose plan identity differs from this plan's is refused.
        if (previous is not null && previous.Plan != plan.Identity || resumed is not null && resumed.Record.Plan != plan.Identity)
            throw new InvalidOperationException("This circuit conversation belongs to another frozen plan.");
        token.ThrowIfCancellationRequested();

        var snapshot = plan.Baseline.Snapshot;
        var documents = new SpecificationCircuitDocuments(snapshot);
        // The request built here supplies the frozen specification JSON to Context and is passed
        // to every model request of this turn.
        var source = SpecificationIntake.CreateComponentPreparationRequest(snapshot, message, history);
        // ToList makes new lists, so this turn's additions never go into the previous
        // exploration's collections.
        var facts = (previous?.Facts ?? []).ToList();
        var exchanges = (previous?.Exchanges ?? []).ToList();
        var visuals = (previous?.Visuals ?? []).ToList();
        var research = previous?.Research;
        var proposal = previous?.Proposal;
        var issues = new List<string>();
        // A resumed checkpoint restores its owed reads, response count and focus flag; a fresh
        // turn starts with none, zero and false.
        var pending = (resumed?.PendingReads ?? []).ToList();
        var responses = resumed?.ResponsesUsed ?? 0;
        var focused = resumed?.FocusedFunctionUpdate ?? false;
        SpecificationCircuitResponse? reply = null;
        // Requests are the retained user requests, then each distinct research role quote not yet
        // present, then this message unless already listed; for example ["A"] with role quotes
        // "A", "B", "B" and message "C" gives ["A", "B", "C"].
        var requests = RetainedUserRequests(previous);
        requests.AddRange(research?.Roles.Select(role => role.RequestQuote).Where(request => !requests.Contains(request)).Distinct() ?? []);
        if (!requests.Contains(message)) requests.Add(message);

        // The index scope of the captured sources is recorded once, then the parts the message names.
        if (documents.Count > 0 && !facts.Any(fact => fact.Lookup.Kind == "document-search"))
            facts.Add(documents.Read(new SpecificationCircuitLookup("document-search", "*", null, null, null, null), token));
        // Parts named in the message are inspected into facts and issues before the first model
        // request is built.
        await SpecificationCircuitNamedParts.InspectAsync(message, library, facts, issues, progress, token).ConfigureAwait(false);

        // Each call copies the shared lists with ToArray, so a saved boundary or result is a
        // snapshot of that moment; an empty visual list becomes null.
        SpecificationCircuitExploration Current(string text, IReadOnlyList<string> questions) =>
            new(plan.Identity, text, questions, proposal, facts.ToArray(), exchanges.ToArray(), research)
            {
                Visuals = visuals.Count == 0 ? null : visuals.ToArray(),
                Origin = previous?.Origin,
                Chapter = previous?.Chapter
            };
        // The saved conversation is the history plus this user message only; model replies are
        // kept as exchanges instead.
        IReadOnlyList<SpecificationConversationMessage> conversation = [.. history, new("user", message)];

        while (true)
        {
            // The loop walks a copy because pending changes inside it; a lookup leaves pending
            // only after its read returns, so a cancellation leaves it owed in the boundary saved
            // before.
            foreach (var lookup in pending.ToArray())
            {
                await ReadAsync(lookup).ConfigureAwait(false);
                pending.Remove(lookup);
            }
            // After the reads pending is empty, so this boundary records the facts without owed
            // reads.
            await BoundaryAsync().ConfigureAwait(false);
            if (exchanges.Count >= 96)
                issues.Add("This conversation holds the 96 model exchanges a record keeps. Continue in a new research chapter.");
            // Both caps are checked after the reads, so reads owed by the last response are still
            // made before the loop stops.
            if (responses >= MaximumResponses || exchanges.Count >= 96)
                break;

            var all = new SpecificationDocumentExploration(facts, null, visuals, null);
            var recent = SpecificationCircuitContextWindow.RecentReads(exchanges);
            var selected = SpecificationCircuitVisualContext.Select(visuals, recent, exchanges);
            // Fit receives the facts, pages, research and recent reads plus a function that
            // renders a candidate window into context text; a result that still does not fit ends
            // the turn with the context length.
            var view = SpecificationCircuitContextWindow.Fit(facts, all.Pages, research, recent, window =>
                SpecificationCircuitVisualContext.IncludeReferences(Context(window, all), selected));
            if (!view.Fits) throw new SpecificationCircuitContextLimitException(view.Context.Length);
            // These items are also passed to Bind below, so a research proposal is bound to the
            // symbols this window shows the model.
            var inspections = view.Window.LibraryInspections.Records
                .Select(record => new SpecificationLibraryItem(record.Kind, record.Library, record.Name, record.FactHash, true, record.Cited))
                .ToArray();
            var request = SpecificationCircuitVisualContext.Attach(
                CreateModelRequest(source, view.Context, view.Window.CitationPages, focused, inspections.Length, all.Sources, selected),
                selected);

            // The count shown is one-based: with no responses used it reads "response 1 of 6".
            progress?.Report($"Asking the model (response {responses + 1} of {MaximumResponses})");
            var response = await model.CompleteAsync(request, token).ConfigureAwait(false);
            // The response is counted and recorded before parsing, so an unusable reply still
            // spends budget and stays in the exchanges.
            responses++;
            exchanges.Add(new(request, response));
            // Earlier issues were already in this request's context, so only this response's
            // issues remain from here on.
            issues.Clear();
            try
            {
                reply = Parse(response.Content);
            }
            catch (Exception failure) when (failure is JsonException or InvalidDataException)
            {
                issues.Add("The last response was not used: " + failure.Message + " Return one JSON object that follows the bounded review protocol.");
                // The parse issue goes into the next request's context; the budget check at the
                // loop's top still stops a run of bad replies.
                continue;
            }

            // research is assigned only when validation and binding both succeed, so an
            // InvalidDataException from either step leaves the earlier research in place.
            if (reply.Research is { } proposed)
            {
                try
                {
                    view.Window.ValidateEvidence(proposed);
                    // Function updates bind onto the current research; a proposal with roles, or
                    // any proposal when no research exists yet, binds on its own; a proposal with
                    // neither keeps the current research.
                    research = proposed.FunctionUpdates is { Count: > 0 }
                        ? SpecificationCircuitFunctionUpdates.Bind(proposed, research, requests, inspections, view.Window.CitationPages, true)
                        : proposed.Roles.Count > 0 || research is null
                            ? proposed.Bind(requests, inspections, view.Window.CitationPages, true)
                            : research;
                }
                catch (InvalidDataException failure)
                {
                    issues.Add("The research update was not applied: " + failure.Message);
                }
            }
            // Observations are applied only once research exists, and a failure keeps the earlier
            // visuals since the list is replaced only on success.
            if (research is not null && reply.VisualObservations is { Count: > 0 } observations)
            {
                try { visuals = SpecificationCircuitVisualContext.Apply(visuals, observations, selected, research, facts); }
                catch (InvalidDataException failure) { issues.Add("The diagram observations were not applied: " + failure.Message); }
            }
            findings?.Report(new SpecificationCircuitProgress(reply.Message, facts.ToArray(), exchanges.ToArray(), research,
                visuals.Count == 0 ? null : visuals.ToArray()) { Plan = plan.Identity });

            // The reads the model asked for, then the research's own queued reads and searches not yet
            // recorded, within the four-lookup budget of one response.
            pending.AddRange(reply.Lookups.Distinct());
            // Queued function reads come first, then role searches as symbol-search lookups,
            // skipping any already pending or read; if the model asked for three lookups only one
            // queued read is added, and if it asked for five none are.
            foreach (var queued in research?.Roles.SelectMany(role => (role.Functions ?? []).SelectMany(function => function.NextReads)
                         .Concat(role.NextSearches.Select(search => new SpecificationCircuitLookup("symbol-search", search, null, null, null, null))))
                     ?? [])
            {
                if (pending.Count >= 4) break;
                if (!pending.Contains(queued) && !facts.Any(fact => fact.Lookup == queued)) pending.Add(queued);
            }
            // Issues from a refused research update or observation keep the loop going, so the
            // model sees them in the next request.
            if (reply.Lookups.Count == 0 && issues.Count == 0 && pending.Count == 0)
                break;
            // The reply is saved with the reads it leaves owed, before they are made.
            if (pending.Count > 0) await BoundaryAsync().ConfigureAwait(false);
        }

        // The research reply is followed, while two responses remain, by a source review of the
        // retained research and then the answer view's complete answer, which replaces the reply's
        // explanation and questions; the reply's setup stays the proposal.
        var setup = reply?.Setup;
        // Both follow-up requests must fit the budgets: with four responses used 4 + 2 = 6 allows
        // them, with five they are skipped.
        if (reply is not null && research is { Roles.Count: > 0 } && issues.Count == 0 &&
            responses + 2 <= MaximumResponses && exchanges.Count + 2 <= 96)
        {
            try
            {
                // Recent reads and visuals are recomputed from exchanges that now include the last
                // research response.
                var recent = SpecificationCircuitContextWindow.RecentReads(exchanges);
                var selected = SpecificationCircuitVisualContext.Select(visuals, recent, exchanges);
                progress?.Report("Reviewing the research against its sources");
                var reviewRequest = SpecificationCircuitVisualContext.Attach(SpecificationCircuitSourceCoverage.CreateRequest(
                    source, message, reply, research, facts, requests, recentReads: recent, selectedVisuals: selected), selected);
                var reviewResponse = await model.CompleteAsync(reviewRequest, token).ConfigureAwait(false);
                responses++;
                exchanges.Add(new(reviewRequest, reviewResponse));
                var review = SpecificationCircuitSourceCoverage.Read(reviewResponse.Content, request: reviewRequest);
                // The answer view is told the responses left after the review, for example 6 - 5 =
                // 1.
                var answerView = SpecificationCircuitAnswerView.CreateContext(source, message, requests, research, facts, recent, review,
                    exchanges, selected, issues, MaximumResponses - responses);
                // This exception is not among those caught below, so an oversized answer context
                // ends the turn.
                if (!answerView.Fits) throw new SpecificationCircuitContextLimitException(answerView.Context.Length);
                progress?.Report("Writing the answer");
                var answerRequest = SpecificationCircuitVisualContext.Attach(SpecificationCircuitAnswerView.CreateRequest(source, answerView.Context,
                    answerView.Window.CitationPages, new SpecificationDocumentExploration(facts, null, visuals, null).Sources, selected), selected);
                var answerResponse = await model.CompleteAsync(answerRequest, token).ConfigureAwait(false);
                responses++;
                exchanges.Add(new(answerRequest, answerResponse));
                // A parse failure here leaves reply as the research reply, which the catch below
                // reports; the setup was taken from the research reply before this point.
                reply = Parse(answerResponse.Content);
            }
            catch (Exception failure) when (failure is JsonException or InvalidDataException)
            {
                issues.Add("The complete answer could not be prepared; this is the research reply: " + failure.Message);
            }
        }

        // When the review throws InvalidDataException the proposal carried from the previous
        // exploration is kept.
        if (setup is not null && responses > 0)
        {
            try
            {
                proposal = await ReviewProposalAsync(setup, facts, library, token).ConfigureAwait(false);
            }
            catch (InvalidDataException failure)
            {
                issues.Add("The proposed setup was not accepted: " + failure.Message);
            }
        }
        // A resumed turn that has no reply left to make keeps the saved checkpoint's message.
        var resumedReply = resumed is { ResponsesUsed: > 0 } && previous is not null;
        // A resumed checkpoint with all six responses used breaks at the loop's first budget check
        // with no reply, so the previous message and questions are kept.
        var text = reply?.Message ?? (resumedReply ? previous!.Message : "The model gave no usable answer within this turn's response budget.");
        // Issues follow a blank line, one per line, with exact duplicates dropped.
        if (issues.Count > 0)
            text += "\n\n" + string.Join('\n', issues.Distinct(StringComparer.Ordinal));
        var result = Current(text, reply?.Questions ?? (resumedReply ? previous!.Questions : []));
        // The final boundary owes no reads and clears the focus flag.
        if (checkpoint is not null)
            await checkpoint(new(result.ToRecord(conversation), [], responses, false), token).ConfigureAwait(false);
        return result;

        // Pending and focus are read at call time, so the boundary after a reply saves the lookups
        // that reply left owed.
        Task BoundaryAsync() => checkpoint is null ? Task.CompletedTask : checkpoint(new(
            Current(reply?.Message ?? "The investigation is in progress.", reply?.Questions ?? []).ToRecord(conversation),
            pending.ToArray(), responses, focused), token);

        string Context(SpecificationCircuitContextWindow window, SpecificationDocumentExploration all)
        {
            // Context is rendered when a request is built, so issues and remaining responses
            // reflect that moment.
            var context = new JsonObject
            {
                ["frozenSpecification"] = JsonNode.Parse(source.ContextJson),
                ["latestUserMessage"] = message,
                ["researchMessage"] = ResearchMessage(message, issues),
                ["sourceRequests"] = JsonSerializer.SerializeToNode(requests, JsonOptions),
                ["focusedFunctionUpdate"] = focused,
                ["remainingResponses"] = MaximumResponses - responses,
                ["issues"] = JsonSerializer.SerializeToNode(issues, JsonOptions),
                ["research"] = SpecificationCircuitResearchContext.Create(research),
                ["inspectedSymbols"] = JsonSerializer.SerializeToNode(window.LibraryInspections.Index(), JsonOptions),
                ["libraryFacts"] = JsonSerializer.SerializeToNode(
                    SpecificationCircuitSourceContext.NonPageFacts(window.Facts, all.Pages, all.SectionScans), JsonOptions),
                ["inspectedPages"] = JsonSerializer.SerializeToNode(window.Pages.Select(page => new
                {
                    pageRef = page.FactHash,
                    page.Page.Source,
                    page.Page.Page,
                    page.Page.PageCount,
                    page.Page.Truncated,
                    page.Page.Extractor,
                    passages = SpecificationResearchPassage.Read(page.Page.Text).Select(passage => new { excerptIndex = passage.Index, passage.Text })
                }), JsonOptions),
                ["retainedPassages"] = JsonSerializer.SerializeToNode(window.RetainedPassages.Select(passage => new
                {
                    pageRef = passage.PageRef,
                    excerptIndex = passage.ExcerptIndex,
                    passage.Text
                }), JsonOptions),
                ["capturedDocuments"] = JsonSerializer.SerializeToNode(all.Sources, JsonOptions),
                ["capturedDocumentCount"] = documents.Count,
                ["captureProblems"] = JsonSerializer.SerializeToNode(documents.Problems, JsonOptions),
                ["sourceSections"] = JsonSerializer.SerializeToNode(
                    SpecificationCircuitSourceContext.SelectedSections(window.Facts, all.SectionScans), JsonOptions),
                ["sourceSectionScanCount"] = all.SectionScans.Count,
                ["readPageIndex"] = JsonSerializer.SerializeToNode(
                    SpecificationCircuitSourceContext.PageIndex(all.Pages, window.Pages), JsonOptions)
            };
            // The assembled object is serialized, passed through the frozen-context builder and
            // serialized again as the request context.
            return SpecificationCircuitFrozenContext.Create(context.ToJsonString(JsonOptions)).ToJsonString(JsonOptions);
        }

        // One lookup and the related reads it leads to; a failed read is kept as an issue for the model.
        async Task ReadAsync(SpecificationCircuitLookup lookup)
        {
            token.ThrowIfCancellationRequested();
            // A lookup equal to one already read is skipped, so repeated requests cost nothing.
            if (facts.Any(fact => fact.Lookup == lookup)) return;
            try
            {
                // This exception is caught below and becomes an issue, so reaching 256 facts stops
                // further reads without ending the turn.
                if (facts.Count >= 256)
                    throw new InvalidOperationException("The circuit conversation reached its retained lookup limit. Save this investigation before starting another.");
                // A missing symbol or footprint throws InvalidOperationException in the library
                // read, which the catch below records as an issue.
                if (lookup.Kind is "symbol-search" or "footprint-search" or "symbol" or "footprint")
                {
                    progress?.Report($"Looking up {lookup.Kind} {lookup.Query ?? lookup.Library + ":" + lookup.Name}");
                    var fact = await SpecificationCircuitLibrary.ReadAsync(library, lookup, token).ConfigureAwait(false);
                    facts.Add(fact);
                    await SpecificationCircuitLibrary.InspectRelatedAsync(library, fact, facts, issues, progress, token).ConfigureAwait(false);
                    return;
                }
                // Every other kind is validated as a document lookup before an image or text read.
                SpecificationDocumentExploration.ValidateLookup(lookup);
                if (lookup.Kind == "document-image")
                {
                    await ReadImageAsync(lookup).ConfigureAwait(false);
                    return;
                }
                progress?.Report($"Reading the captured sources ({lookup.Kind})");
                var read = documents.Read(lookup, token);
                facts.Add(read);
                // A find opens its first match (or a one-page source), a find without matches
                // continues where no earlier range searched, and the first page read of a PDF brings
                // its initial section scan.
                foreach (var related in new[]
                         {
                             SpecificationCircuitDocuments.ContextPage(read),
                             SpecificationCircuitDocuments.ContinueSearch(read, facts),
                             facts.Any(fact => fact.Lookup.Kind == "document-sections" && fact.Lookup.SourceHash == lookup.SourceHash)
                                 ? null : SpecificationCircuitDocuments.ContextSections(read)
                         })
                {
                    // Each related read is skipped when absent, already read or past the fact
                    // limit; only its InvalidDataException is recorded, without losing the main
                    // read.
                    if (related is null || facts.Any(fact => fact.Lookup == related) || facts.Count >= 256) continue;
                    try { facts.Add(documents.Read(related, token)); }
                    catch (InvalidDataException failure) { issues.Add($"The related {related.Kind} read failed: {failure.Message}"); }
                }
            }
            catch (Exception failure) when (failure is IOException or InvalidDataException or InvalidOperationException or JsonException)
            {
                // The issue names the lookup by its query, else its source hash, else its library
                // and name.
                issues.Add($"The {lookup.Kind} lookup ({lookup.Query ?? lookup.SourceHash ?? lookup.Library + ":" + lookup.Name}) failed: {failure.Message}");
            }
        }

        // A page image: the page's text is read first, so the visual names the page fact it shows.
        async Task ReadImageAsync(SpecificationCircuitLookup lookup)
        {
            // The page lookup keeps the image lookup's source and page, changing only the kind.
            var pageLookup = lookup with { Kind = "document-page" };
            if (!facts.Any(fact => fact.Lookup == pageLookup)) facts.Add(documents.Read(pageLookup, token));
            var page = new SpecificationDocumentExploration(facts, pageLookup, null, null).Selected;
            // This exception is caught in ReadAsync and recorded as an issue.
            if (page.Page.Source.Format != "pdf")
                throw new InvalidDataException("Only a captured PDF page has an image to read.");
            progress?.Report($"Rendering page {lookup.Page} of {page.Page.Source.Title}");
            var image = await render(SpecificationReadableDocuments.Require(snapshot, page.Page.Source), lookup.Page!.Value, token).ConfigureAwait(false);
            // The rendered image is checked against the page fact before anything is recorded.
            image.ValidatePage(page.Page);
            // The fact records the image's source hash, page, page count, size, renderer and image
            // hash.
            facts.Add(new SpecificationCircuitFact(lookup, JsonSerializer.Serialize(new
            {
                image.SourceHash, image.Page, image.PageCount, image.Width, image.Height, image.Renderer, image.ImageHash
            }, JsonOptions)));
            // A page keeps one visual: rendering it again replaces the earlier visual with one
            // that has no observations.
            visuals.RemoveAll(visual => visual.PageHash == page.FactHash);
            visuals.Add(new SpecificationCircuitVisual(page.FactHash, image, []));
        }
    }
}
