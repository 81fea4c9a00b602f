using System.Text.Json;

namespace TorlaVo.Specification;

/// <summary>The earlier research a new chapter continues from.</summary>
public sealed record SpecificationCircuitChapter(SpecificationResearchCheckpointIdentity Previous)
{
    /// <summary>
    /// Checks the research this chapter continues: the exact saved checkpoint it names, complete,
    /// and against the same frozen plan as the new chapter.
    /// </summary>
    public void ValidateSource(SpecificationResearchCheckpointView source, SpecificationRunPlanIdentity plan)
    {
        if (source.Identity != Previous || !source.Checkpoint.IsComplete || source.Checkpoint.Record.Plan != plan)
            throw new InvalidDataException("The chapter does not continue the complete research it names.");
    }

    /// <summary>
    /// The user requests a circuit conversation keeps in scope, oldest first and each once: the
    /// latestUserMessage of every exchange's request. The first exchange of a chapter also carries
    /// the sourceRequests of the research it continues, which are kept before its own message.
    /// </summary>
    public static List<string> RetainedUserRequests(SpecificationCircuitChapter? chapter, IReadOnlyList<SpecificationCircuitExchange>? exchanges)
    {
        var requests = new List<string>();
        for (var index = 0; index < (exchanges?.Count ?? 0); index++)
        {
            JsonDocument document;
            try { document = JsonDocument.Parse(exchanges![index].Request.ContextJson); }
            catch (JsonException) { continue; }
            using var _ = document;
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) continue;
            if (chapter is not null && index == 0 && root.TryGetProperty("sourceRequests", out var carried) && carried.ValueKind == JsonValueKind.Array)
                foreach (var request in carried.EnumerateArray())
                    if (request.ValueKind == JsonValueKind.String && !requests.Contains(request.GetString()!)) requests.Add(request.GetString()!);
            if (root.TryGetProperty("latestUserMessage", out var latest) && latest.ValueKind == JsonValueKind.String &&
                !requests.Contains(latest.GetString()!))
                requests.Add(latest.GetString()!);
        }
        return requests;
    }
}
