/*
 * Builds the material a circuit answer is checked against. It pulls the design contract out of the
 * intake JSON and hashes research. It lists the measurement requirements of the contract and tests
 * whether a stored context still matches the current research. It then assembles a numbered
 * evidence list from facts, retained passages, images, user requests, the frozen contract and an
 * optional source assessment. Each evidence item's number is its position in the list, so the
 * order of the loops in Evidence sets the numbering.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

internal static class SpecificationCircuitAnswerContext
{
    internal static string EncodeEvidence(string context) => SpecificationCircuitContextEncoding.ForFields(context, "evidence");

    /// <summary>
    /// Returns null when the intake context has no top-level designContract. Serialization happens
    /// inside the using scope because value is a JsonElement tied to the parsed document.
    /// </summary>
    internal static JsonNode? FrozenContract(SpecificationIntakeRequest source)
    {
        using var document = JsonDocument.Parse(source.ContextJson);
        return document.RootElement.TryGetProperty("designContract", out var value)
            ? JsonSerializer.SerializeToNode(new { source.PackageId, source.RevisionHash, designContract = value }, SpecificationCircuitAssistant.JsonOptions)
            : null;
    }

    /// <summary>
    /// The hash is computed over the serialized research using the shared options, so a change to
    /// any serialized field gives a different hash.
    /// </summary>
    internal static string ResearchHash(SpecificationCircuitResearch research) =>
        ArtifactHash.Compute(JsonSerializer.SerializeToUtf8Bytes(research, SpecificationCircuitAssistant.JsonOptions)).ToString();

    /// <summary>
    /// Returns an empty array when the contract or its requirements array is missing. If the
    /// measurement requirement sits at position 3 of requirements, its entry carries
    /// requirementIndex 3, which is its position in the full array, not in the filtered output.
    /// </summary>
    internal static JsonArray FrozenMeasurementIndex(JsonNode? contract)
    {
        var values = new JsonArray();
        if (contract?["designContract"]?["requirements"] is not JsonArray requirements)
        {
            return values;
        }
        for (var i = 0; i < requirements.Count; i++)
        {
            var requirement = requirements[i];
            if (requirement?["payloadSchemaId"]?.GetValue<string>() != "torlavo.specification.measurement.v1" ||
                requirement["payload"]?["version"]?.GetValue<string>() != "v1" ||
                requirement["payload"]?["input"] is not JsonObject input)
            {
                continue;
            }
            // DeepClone is needed because a System.Text.Json node can belong to only one parent,
            // and adding the contract's own nodes would throw.
            values.Add(new JsonObject { ["requirementIndex"] = i, ["id"] = requirement["id"]?.DeepClone(), ["statement"] = requirement["statement"]?.DeepClone(), ["lifecycleStatus"] = requirement["lifecycleStatus"]?.DeepClone(), ["input"] = input.DeepClone() });
        }
        return values;
    }

    /// <summary>
    /// A stored context not flagged as overview is compared directly. An overview context also
    /// needs retainedResearchHash to equal the hash of the full research, and its research to match
    /// the overview derived from that research.
    /// </summary>
    internal static bool MatchesResearch(JsonElement context, SpecificationCircuitResearch research)
    {
        if (!context.TryGetProperty("researchIsOverview", out var overview) || overview.ValueKind != JsonValueKind.True)
        {
            return SpecificationCircuitResearchContext.Matches(context.GetProperty("research"), research);
        }
        return context.GetProperty("retainedResearchHash").GetString() == ResearchHash(research) &&
               SpecificationCircuitResearchContext.Matches(context.GetProperty("research"), SpecificationCircuitResearchFocus.Overview(research));
    }

    internal static List<SpecificationCircuitNarrativeReview.EvidenceItem> Evidence(
        SpecificationCircuitContextWindow window,
        SpecificationDocumentExploration documents,
        SpecificationLibraryExploration library,
        IReadOnlyList<SpecificationCircuitVisual> visuals,
        IReadOnlyList<string> userRequests,
        JsonNode? contract,
        SpecificationCircuitSourceAssessment? assessment = null)
    {
        var evidence = new List<SpecificationCircuitNarrativeReview.EvidenceItem>();
        // Distinct drops facts that appear both in the window and among inspection records, using
        // the fact type's default equality.
        foreach (var item in window.Facts.Concat(window.LibraryInspections.Records.Select((SpecificationCircuitLibraryContext.Inspection record) => record.Fact)).Distinct())
        {
            // The content hash links a fact to its page view or library item.
            var hash = ArtifactHash.Compute(System.Text.Encoding.UTF8.GetBytes(item.Content)).ToString();
            var page = documents.Pages.FirstOrDefault((SpecificationDocumentPageView page) => page.FactHash == hash);
            // Document-page facts with no known page are dropped. Symbol and footprint facts are
            // kept only when a library item with the same hash was inspected. Other kinds always
            // pass.
            if (item.Lookup.Kind == "document-page" && page is null)
            {
                continue;
            }
            if ((item.Lookup.Kind == "symbol" || item.Lookup.Kind == "footprint") &&
                !library.Items.Any((SpecificationLibraryItem item) => item.RecordHash == hash && item.Inspected))
            {
                continue;
            }
            // When a page is found, its text and location replace the fact's raw content.
            evidence.Add(new SpecificationCircuitNarrativeReview.EvidenceItem(evidence.Count, item.Lookup.Kind, hash, page?.Page.Text ?? item.Content, null, page?.Page.Source, page?.Page.Page));
        }
        foreach (var passage in window.RetainedPassages)
        {
            // Every retained passage must reference an existing page; First throws otherwise.
            var page = documents.Pages.First((SpecificationDocumentPageView item) => item.FactHash == passage.PageRef);
            evidence.Add(new(evidence.Count, "document-page", passage.PageRef, passage.Text, null, page.Page.Source, page.Page.Page));
        }
        foreach (var visual in visuals)
        {
            evidence.Add(new(evidence.Count, "attached-image", visual.PageHash, JsonSerializer.Serialize(visual.Reference, SpecificationCircuitAssistant.JsonOptions), visual.Image.ImageHash, null, null));
        }
        foreach (var request in userRequests)
        {
            evidence.Add(new(evidence.Count, "user-request", ArtifactHash.Compute(System.Text.Encoding.UTF8.GetBytes(request)).ToString(), request, null, null, null));
        }
        if (contract is not null)
        {
            // The contract is serialized once so the stored text and its hash agree.
            var text = contract.ToJsonString(SpecificationCircuitAssistant.JsonOptions);
            evidence.Add(new(evidence.Count, "frozen-specification", ArtifactHash.Compute(System.Text.Encoding.UTF8.GetBytes(text)).ToString(), text, null, null, null));
        }
        if (assessment is not null)
        {
            evidence.Add(new(evidence.Count, "source-assessment", assessment.Hash, assessment.Text, null, null, null));
        }
        return evidence;
    }
}
