/*
 * Chooses which circuit diagram page images go with a specification intake request. It writes
 * their references and existing observations into the request's context JSON, then merges diagram
 * observations returned for those images back into the circuit visual list. Select ranks visuals
 * by how recently their page was read as a document image and keeps two. Attach passes that choice
 * to IncludeReferences and copies the images onto the request. Apply later accepts observations
 * only for images in that same selection and revalidates the whole list.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

internal static class SpecificationCircuitVisualContext
{
    /// <summary>
    /// The raw literal opens with an empty line, so the text starts with a line break and stays
    /// separated when appended after Instruction.
    /// </summary>
    public const string ExtractedTableInstruction = """

PDF text extraction can join superscript footnote markers to numbers and flatten table columns.
Do not interpret appended footnote digits as decimal precision or drop row-specific conditions.
Check the table heading, units and matching footnotes; request the exact captured page image when
typography or column association is ambiguous. Preserve the original extracted quote and distinguish
its text from your image-supported interpretation. Do not claim an exact limit while it is unresolved.
""";

    /// <summary>
    /// Ends by appending ExtractedTableInstruction, so this one string carries both the image rules
    /// and the table extraction rules.
    /// </summary>
    public const string Instruction = """

Use document-image(sourceHash, physical page) for PDF drawings. Only circuitVisuals are attached; re-request others.
visualObservations bind existing role/function and attached image IDs. Keep IDs for corrections; regions are
0..1000 full-page coordinates from top-left. Trace conductors, dots and labels: a bend is not a T-junction.
Never invent branches. Keep absent/unclear paths not-shown/ambiguous and in openIssues. Observations are not
text citations or engineering acceptance. Use [] if no new observation is supported.
""" + ExtractedTableInstruction;

    /// <summary>
    /// Keeps at most two visuals. Pages read most recently come first, and visuals whose page was
    /// never read fall back to their position, latest first.
    /// </summary>
    public static IReadOnlyList<SpecificationCircuitVisual> Select(
        IReadOnlyList<SpecificationCircuitVisual> visuals,
        IReadOnlyList<SpecificationCircuitLookup> recentReads,
        IReadOnlyList<SpecificationCircuitExchange>? exchanges = null)
    {
        // Maps each (source hash, page) to the sequence number of its latest document-image read,
        // so a higher number means a more recent read.
        var priorities = new Dictionary<(string Hash, int? Page), int>();
        var sequence = 0;
        // Exchanges are scanned before recentReads, so a page found in both ends up with the
        // later, larger number from recentReads.
        foreach (var exchange in exchanges ?? [])
            foreach (var read in SpecificationCircuitContextWindow.RecentReads([exchange]))
                Prioritise(read);
        foreach (var read in recentReads) Prioritise(read);
        // Unread pages get -1 and sort last, and ties go to the higher index. Example: visuals A,
        // B, C with only A read give A, then C.
        return visuals.Select((visual, index) =>
            new { Visual = visual, Index = index, Priority = priorities.GetValueOrDefault((visual.Image.SourceHash, visual.Image.Page), -1) })
            .OrderByDescending(item => item.Priority)
            .ThenByDescending(item => item.Index).Take(2).Select(item => item.Visual).ToArray();

        void Prioritise(SpecificationCircuitLookup lookup)
        {
            // Only document-image lookups count, and reading the same page again overwrites its
            // earlier number.
            if (lookup.Kind == "document-image")
                priorities[(lookup.SourceHash!, lookup.Page)] = sequence++;
        }
    }

    public static SpecificationIntakeRequest Attach(
        SpecificationIntakeRequest request,
        IReadOnlyList<SpecificationCircuitVisual> selected)
    {
        // With nothing selected the request comes back as is, so its context, references and
        // images are left untouched.
        if (selected.Count == 0) return request;
        var json = IncludeReferences(request.ContextJson, selected);
        // The size limit is checked on the rewritten JSON, after references and observations have
        // been embedded.
        if (json.Length > 240000) throw new SpecificationCircuitContextLimitException(null);
        return request with
        {
            ContextJson = json,
            CircuitVisualReferences = selected.Select(visual => visual.Reference).ToArray(),
            SourceImages = selected.Select(visual => visual.Image with { Png = visual.Image.Png.ToArray() }).ToArray()
        };
    }

    public static string IncludeReferences(string json, IReadOnlyList<SpecificationCircuitVisual> selected)
    {
        if (selected.Count == 0) return json;
        var root = JsonNode.Parse(json)!.AsObject();
        var references = JsonSerializer.SerializeToNode(
            selected.Select(visual => visual.Reference).ToArray(), SpecificationCircuitAssistant.JsonOptions);
        var observations = JsonSerializer.SerializeToNode(
            selected.SelectMany(visual => visual.Observations).ToArray(), SpecificationCircuitAssistant.JsonOptions);
        // If the JSON already holds exactly these references and observations, the original string
        // is returned, which keeps its formatting and skips reserialisation.
        if (JsonNode.DeepEquals(root["circuitVisuals"], references) &&
            JsonNode.DeepEquals(root["visualObservations"], observations))
            return json;
        // Both properties are replaced together, so they describe the same selection.
        root["circuitVisuals"] = references;
        root["visualObservations"] = observations;
        return root.ToJsonString(SpecificationCircuitAssistant.JsonOptions);
    }

    public static List<SpecificationCircuitVisual> Apply(
        IReadOnlyList<SpecificationCircuitVisual> current,
        IReadOnlyList<SpecificationDiagramObservation>? proposed,
        IReadOnlyList<SpecificationCircuitVisual> selected,
        SpecificationCircuitResearch research,
        IReadOnlyList<SpecificationCircuitFact> facts)
    {
        // When there are no proposals, the visuals stay unchanged and are returned as a new list.
        if (proposed is null || proposed.Count == 0) return current.ToList();
        // Rejects the whole batch before any change if it has more than eight entries, a null
        // entry, or two entries with the same page hash, role, function and ID.
        if (proposed.Count > 8 ||
            proposed.Any(observation => observation is null) ||
            proposed.DistinctBy(observation => (observation.PageHash, observation.Role, observation.Function, observation.Id)).Count() != proposed.Count)
            throw new InvalidDataException("Return at most eight distinct diagram observations.");

        var updated = current.ToList();
        foreach (var observation in proposed)
        {
            observation.Validate();
            // The observation must match both the page hash and the image hash of an attached
            // visual, so it cannot target an image that was not sent.
            if (!selected.Any(visual => visual.PageHash == observation.PageHash && visual.Image.ImageHash == observation.ImageHash))
                throw new InvalidDataException("A diagram observation must refer to an image attached to this request.");
            var targetIndex = updated.FindIndex(visual => visual.PageHash == observation.PageHash);
            var target = updated[targetIndex];
            var observations = target.Observations.ToList();
            // Role, function and ID together identify an observation within a page. A match is
            // replaced as a correction; otherwise the observation is added.
            var existing = observations.FindIndex(item =>
                (item.Role, item.Function, item.Id) == (observation.Role, observation.Function, observation.Id));
            if (existing < 0) observations.Add(observation);
            else observations[existing] = observation;
            updated[targetIndex] = target with { Observations = observations.AsReadOnly() };
        }

        // Cross-checks the merged list against facts and research once all merges are done. A
        // failure throws, so the caller receives no partial update.
        SpecificationCircuitVisual.Validate(updated, facts, research);
        return updated;
    }
}
