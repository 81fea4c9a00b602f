/*
 * Builds the JSON Schema that constrains a structured circuit-exploration reply and returns it
 * serialized together with a format name. Every entry point funnels into Create, which assembles
 * the reply from the small schema helpers at the bottom and from DocumentLookups, which lists the
 * document request shapes. Passing null pages yields the format named v6, with numeric page
 * indexes; any page list switches to page-hash references, evidence revision and focused function
 * updates. Candidate count, sources and visuals then narrow indexes and hash enums to the values
 * actually offered.
 */
using TorlaVo.Specification;
using System.Text.Json.Nodes;

namespace TorlaVo.AI.Specification;

internal static class SpecificationCircuitSchema
{
    internal const string CurrentFormatName = "torlavo_circuit_exploration_v14";

    /// <summary>
    /// Built with null pages, so it carries the v6 name and numeric page indexes 0 to 63, keeps
    /// evidence slots because complete is true, and omits section and image lookups.
    /// </summary>
    internal static SpecificationStructuredResponseFormat Format { get; } = Create();
    /// <summary>
    /// An empty page list selects the current name but makes complete false, so every evidence
    /// array gets maxItems 0 and page references stay free strings of up to 71 characters.
    /// </summary>
    internal static SpecificationStructuredResponseFormat CurrentFormat { get; } = Create([]);

    /// <summary>
    /// When sources is omitted, each page's own source is used, repeats included; DocumentLookups
    /// removes duplicate hashes.
    /// </summary>
    internal static SpecificationStructuredResponseFormat ForPages(
        IReadOnlyList<SpecificationDocumentPageView> pages,
        bool focusedFunctions = false,
        int? candidateCount = null,
        IReadOnlyList<SpecificationDocumentSource>? sources = null,
        IReadOnlyList<SpecificationCircuitVisual>? visuals = null,
        bool allowUnchangedResearch = false) =>
        Create(
            pages,
            focusedFunctions,
            candidateCount,
            sources ?? pages.Select(static page => page.Page.Source).ToArray(),
            visuals,
            allowUnchangedResearch);

    private static SpecificationStructuredResponseFormat Create(
        IReadOnlyList<SpecificationDocumentPageView>? pages = null,
        bool focusedFunctions = false,
        int? candidateCount = null,
        IReadOnlyList<SpecificationDocumentSource>? sources = null,
        IReadOnlyList<SpecificationCircuitVisual>? visuals = null,
        bool allowUnchangedResearch = false)
    {
        // Accepts 0 to 64 inclusive; the exception names the parameter "count".
        if (candidateCount is not null)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(candidateCount.Value, "count");
            ArgumentOutOfRangeException.ThrowIfGreaterThan(candidateCount.Value, 64, "count");
        }
        // Highest allowed candidate index: a count of 5 gives 4, null gives 63, and 0 gives max(0,
        // -1) = 0.
        var candidateMaximum = Math.Max(0, (candidateCount ?? 64) - 1);
        // Null pages also count as complete, because null does not match the empty-list pattern;
        // an empty list or zero candidates disables evidence.
        var complete = pages is not { Count: 0 } && candidateCount is not 0;

        var lookups = new JsonObject
        {
            ["anyOf"] = new JsonArray(
                Object(("kind", Enum("symbol-search", "footprint-search")), ("query", Text(160))),
                Object(("kind", Enum("symbol", "footprint")), ("library", Text(300)), ("name", Text(300))))
        };
        // DocumentLookups returns nodes already owned by its array, and a JsonNode can have only
        // one parent, so each one is cloned before being added here.
        foreach (var lookup in DocumentLookups(sources, pages is not null))
            lookups["anyOf"]!.AsArray().Add(lookup!.DeepClone());

        var function = Object(
            ("boardFamily", Text(4000, minimum: 0)),
            ("powerSource", Text(4000, minimum: 0)),
            ("assemblyStyle", Text(4000, minimum: 0)),
            ("parts", Array(Object(
                ("refDes", Text(300)),
                ("value", Text(300)),
                ("symbolLibId", Text(300)),
                ("footprintLibId", Text(300))), 1, 128)),
            ("nets", Array(Object(
                ("name", Text(300)),
                ("pins", Array(Object(("refDes", Text(300)), ("pin", Text(300))), 1, 512))), 0, 512)),
            ("assumptions", Array(Text(4000, minimum: 0), 0, 24)));
        // Null pages use a numeric index with the key "pageIndex"; otherwise "pageRef" takes a
        // string, narrowed below to the pages' fact hashes when any pages exist.
        var pageReference = pages is null
            ? Index(63)
            : Text(71);
        if (pages is { Count: > 0 })
            pageReference = Enum(pages.Select(static page => page.FactHash).Distinct(StringComparer.Ordinal).ToArray());
        var evidence = Object(
            ("candidate", Index(candidateMaximum)),
            (pages is null ? "pageIndex" : "pageRef", pageReference),
            ("excerptIndex", Index(11_999)),
            ("relationship", Enum("supports-role", "conflicts-with-role", "context-only")),
            ("interpretation", Text(2000)),
            ("conditions", Array(Text(1000), 1, 6)));
        // A second call builds fresh nodes, so nothing here is shared with the lookups schema
        // above.
        var evidenceCitation = new JsonObject
        {
            ["anyOf"] = DocumentLookups(sources, pages is not null)
        };
        // The evidence schema is cloned here because the original node is attached directly to the
        // roles schema further down.
        var function2 = Object(
            ("id", Text(80)),
            ("need", Text(300)),
            ("openIssues", Array(Text(1000), 1, 6)),
            ("evidence", Array(evidence.DeepClone(), 0, complete ? 4 : 0)),
            ("nextReads", Array(evidenceCitation, 0, 2)));
        // This copy is the one used in role functions; with pages it allows up to 16 evidence
        // items instead of 4, still 0 when not complete.
        var function3 = (JsonObject)function2.DeepClone();
        if (pages is not null)
            function3["properties"]!["evidence"]!["maxItems"] = complete ? 16 : 0;
        JsonNode evidenceFunction = function3;
        // With pages, a function may also take a revised form that must state a change reason and
        // list removed evidence indexes 0 to 15, at most 16 of them.
        if (pages is not null)
        {
            var revisedFunction = (JsonObject)function3.DeepClone();
            revisedFunction["properties"]!["evidenceChangeReason"] = Text(1000);
            revisedFunction["required"]!.AsArray().Add("evidenceChangeReason");
            revisedFunction["properties"]!["evidenceRemovals"] = Array(Index(15), 0, 16);
            revisedFunction["required"]!.AsArray().Add("evidenceRemovals");
            evidenceFunction = new JsonObject
            {
                ["anyOf"] = new JsonArray(function3, revisedFunction)
            };
        }
        // The candidates cap is min(4, count): a count of 2 allows 2 entries, 0 allows none, and
        // null allows 4.
        var generatedFunction = Object(
            ("roles", Array(Object(
                ("id", Text(80)),
                ("need", Text(300)),
                ("requestIndex", Index(599)),
                ("candidates", Array(Index(candidateMaximum), 0, Math.Min(4, candidateCount ?? 4))),
                ("openIssues", Array(Text(1000), 1, 8)),
                ("nextSearches", Array(Text(160), 0, 4)),
                ("evidence", Array(evidence, 0, complete ? 8 : 0)),
                ("functions", Array(evidenceFunction, 1, 6))), 0, 12)));
        JsonNode research = generatedFunction;
        if (pages is not null)
        {
            // Built the same way as the revised function above, but as a separate node, because
            // that one is already parented inside evidenceFunction.
            var update = (JsonObject)function3.DeepClone();
            update["properties"]!["evidenceChangeReason"] = Text(1000);
            update["required"]!.AsArray().Add("evidenceChangeReason");
            update["properties"]!["evidenceRemovals"] = Array(Index(15), 0, 16);
            update["required"]!.AsArray().Add("evidenceRemovals");
            // Each update names a role and either merges a plain function or replaces evidence
            // using the revised form with its change reason and removals.
            var functions = new JsonObject
            {
                ["anyOf"] = new JsonArray(
                    Object(
                        ("role", Text(80)),
                        ("function", function2.DeepClone()),
                        ("evidenceMode", Enum("merge"))),
                    Object(
                        ("role", Text(80)),
                        ("function", update),
                        ("evidenceMode", Enum("replace"))))
            };
            // Roles are forced to an empty array (maxItems 0) so a focused reply carries only 1 to
            // 4 function updates.
            var focusedFunctionUpdate = Object(
                ("roles", Array(Object(), 0, 0)),
                ("functionUpdates", Array(functions, 1, 4)));
            // Focused mode allows only updates; otherwise the reply may take either the generated
            // roles or the updates.
            research = focusedFunctions
                ? focusedFunctionUpdate
                : new JsonObject
                {
                    ["anyOf"] = new JsonArray(generatedFunction, focusedFunctionUpdate)
                };
        }
        // A null research value is allowed here; it is appended to an existing anyOf or wraps a
        // single schema in a new one.
        if (allowUnchangedResearch && !focusedFunctions)
        {
            if (research["anyOf"] is JsonArray options)
                options.Add(new JsonObject { ["type"] = "null" });
            else
                research = new JsonObject { ["anyOf"] = new JsonArray(research, new JsonObject { ["type"] = "null" }) };
        }
        var reply = Object(
            ("message", Text(12_000)),
            ("questions", Array(Text(2000), 0, 3)),
            ("lookups", Array(lookups, 0, 4)),
            ("setup", focusedFunctions
                ? new JsonObject { ["type"] = "null" }
                : new JsonObject { ["anyOf"] = new JsonArray(function, new JsonObject { ["type"] = "null" }) }),
            ("research", research));
        // Visual observations are added only with pages and at least one visual, and they become a
        // required property.
        if (pages is not null && visuals is { Count: > 0 })
        {
            JsonNode imageHash = Enum(visuals.Select(static visual => visual.Image.ImageHash).Distinct(StringComparer.Ordinal).ToArray());
            JsonNode pageHash = Enum(visuals.Select(static visual => visual.PageHash).ToArray());
            // X and y range from 0 to 999, while width and height range from 1 to 1000, so a
            // region always has a nonzero size.
            var region = Object(
                ("x", Index(999)),
                ("y", Index(999)),
                ("width", new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 1000 }),
                ("height", new JsonObject { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 1000 }));
            reply["properties"]!["visualObservations"] = Array(Object(
                ("id", Text(80)),
                ("role", Text(80)),
                ("function", Text(80)),
                ("pageHash", pageHash),
                ("imageHash", imageHash),
                ("start", Text(160)),
                ("end", Text(160)),
                ("status", Enum("continuous", "gap", "not-shown", "ambiguous")),
                ("description", Text(2000)),
                ("region", region),
                ("conditions", Array(Text(1000), 1, 6))),
                0,
                visuals is { Count: > 0 } ? 8 : 0);
            reply["required"]!.AsArray().Add("visualObservations");
        }
        // The name follows the same null-pages switch as the schema shape, so callers can tell
        // which of the two shapes was sent.
        return new(
            pages is null ? "torlavo_circuit_exploration_v6" : CurrentFormatName,
            reply.ToJsonString());
    }
    /// <summary>
    /// Every list starts with a free-text document search; find and page lookups follow, and
    /// sections and images are added only when sections is true.
    /// </summary>
    private static JsonArray DocumentLookups(IReadOnlyList<SpecificationDocumentSource>? sources, bool sections)
    {
        JsonArray result = [Object(("kind", Enum("document-search")), ("query", Text(160)))];
        // An explicitly empty source list leaves only the search entry, since no hash could
        // satisfy an empty enum.
        if (sources is { Count: 0 }) return result;
        // Null sources accept any string of up to 71 characters as a hash; a list narrows it to
        // the distinct source hashes.
        JsonNode document = sources is null
            ? Text(71)
            : Enum(sources.Select(static source => source.Hash).Distinct(StringComparer.Ordinal).ToArray());
        JsonObject page = new() { ["type"] = "integer", ["minimum"] = 1, ["maximum"] = 10_000 };
        result.Add(Object(("kind", Enum("document-find")), ("query", Text(160)), ("sourceHash", document.DeepClone()), ("page", page.DeepClone())));
        if (sections)
            result.Add(Object(("kind", Enum("document-sections")), ("sourceHash", document.DeepClone()), ("page", page.DeepClone())));
        // Image lookups are offered for null sources or for sources that include a pdf, with the
        // hash limited to the pdf sources.
        if (sections && (sources is null || sources.Any(static source => source.Format == "pdf")))
        {
            JsonNode pdf = sources is null
                ? Text(71)
                : Enum(sources.Where(static source => source.Format == "pdf").Select(static source => source.Hash).Distinct(StringComparer.Ordinal).ToArray());
            result.Add(Object(("kind", Enum("document-image")), ("sourceHash", pdf), ("page", page.DeepClone())));
        }
        // Last use of document and page, so the original nodes are attached here without cloning.
        result.Add(Object(("kind", Enum("document-page")), ("sourceHash", document), ("page", page)));
        return result;
    }

    /// <summary>
    /// Every field is listed as required and extra properties are rejected, so optional values must
    /// be expressed as an anyOf with null.
    /// </summary>
    private static JsonObject Object(params (string Name, JsonNode Schema)[] fields)
    {
        JsonObject properties = [];
        JsonArray required = [];
        foreach (var field in fields)
        {
            properties[field.Name] = field.Schema;
            required.Add(field.Name);
        }
        return new()
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = required,
            ["additionalProperties"] = false
        };
    }

    /// <summary>
    /// The minimum defaults to 1, so text fields reject empty strings unless a caller passes 0.
    /// </summary>
    private static JsonObject Text(int maximum, int minimum = 1) => new()
    {
        ["type"] = "string", ["minLength"] = minimum, ["maxLength"] = maximum
    };

    private static JsonObject Index(int maximum) => new()
    {
        ["type"] = "integer", ["minimum"] = 0, ["maximum"] = maximum
    };

    private static JsonObject Array(JsonNode items, int minimum, int maximum) => new()
    {
        ["type"] = "array", ["items"] = items, ["minItems"] = minimum, ["maxItems"] = maximum
    };

    private static JsonObject Enum(params string[] values) => new()
    {
        ["type"] = "string",
        ["enum"] = new JsonArray(values.Select(static value => (JsonNode)JsonValue.Create(value)!).ToArray())
    };
}
