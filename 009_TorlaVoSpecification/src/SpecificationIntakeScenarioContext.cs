/*
 * Rewrites a design view so that each scenario's flow and energy, and each parallel track's flow,
 * become contextRef pointers rather than repeated copies. Current flows and energy are registered
 * first by their serialized JSON, so an identical scenario input points at them. Any other
 * distinct input is stored once in retainedScenarioInputs and referenced by its index.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TorlaVo.Specification;

internal static class SpecificationIntakeScenarioContext
{
    internal const string Header = "TorlaVo specification conversation guidance v29.";

    internal const string Rules = """
        Scenario context references share exact repeated inputs within this request. A scenario's flow or
        energy, or a parallel track's flow, may contain only contextRef: a JSON pointer rooted at this
        request's context. Resolve it to the complete object in designViews.flows, designViews.energy or
        designViews.retainedScenarioInputs. Retained inputs can differ from the current design; never
        substitute a current flow with the same ID for an older retained flow. Scenario inputsMatch
        states whether all retained flows and source-budget inputs match the current design. False
        requires a fresh review; true does not establish verified behavior or approval. All visits,
        conditions, signals, timing, activity, expected outcomes and assumptions keep their original
        meaning. These references are request packaging, not identifiers to use in edit proposals.
        """;

    internal static object Create(SpecificationDesignViews views, JsonSerializerOptions options)
    {
        var scenarios = views?.Scenarios;
        // Without scenarios the typed views object is returned unchanged, so callers receive
        // either it or a JsonObject.
        if (scenarios is null || scenarios.Count == 0) return views;
        var source = JsonSerializer.SerializeToNode(views, options)!.AsObject();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var retained = new JsonArray();
        // Share matches on exact serialized text. The first unseen input becomes
        // retainedScenarioInputs/0, and a later identical one reuses that pointer.
        void Share(JsonObject parent, string property)
        {
            var node = parent[property]!;
            var json = node.ToJsonString(options);
            if (!values.TryGetValue(json, out var reference))
            {
                reference = $"/designViews/retainedScenarioInputs/{retained.Count}";
                values.Add(json, reference);
                retained.Add(node.DeepClone());
            }
            parent[property] = new JsonObject { ["contextRef"] = reference };
        }
        var flows = source["flows"]!.AsArray();
        // TryAdd keeps the first index when two current flows serialize identically.
        for (var index = 0; index < flows.Count; index++)
            values.TryAdd(flows[index]!.ToJsonString(options), $"/designViews/flows/{index}");
        values.TryAdd(source["energy"]!.ToJsonString(options), "/designViews/energy");
        var sourceScenarios = source["scenarios"]!.AsArray();
        for (var index = 0; index < sourceScenarios.Count; index++)
        {
            var scenario = sourceScenarios[index]!.AsObject();
            Share(scenario, "flow");
            Share(scenario, "energy");
            foreach (var track in scenario["parallelTracks"]?.AsArray().Cast<JsonObject>() ?? [])
                Share(track, "flow");
            // The typed scenario at the same index supplies inputsMatch, which relies on
            // serialized order matching views.Scenarios.
            scenario["inputsMatch"] = views.Scenarios[index].InputsMatch(views);
        }
        // The array is added only when some input matched no current flow or energy.
        if (retained.Count > 0) source["retainedScenarioInputs"] = retained;
        return source;
    }
}
