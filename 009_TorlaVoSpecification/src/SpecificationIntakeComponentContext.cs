/*
 * Projects design views into a read-only summary object for component preparation. Flows keep
 * their identity, purpose, step titles with lanes and input descriptors. Energy, power rails and
 * analog chains pass through whole. Scenarios keep their flow link, outcome, assumptions,
 * input-match result and parallel tracks.
 */
using System.Linq;

namespace TorlaVo.Specification;

/// <summary>The reviewable summary meanings used by a completed specification for upstream design work.</summary>
internal static class SpecificationIntakeComponentContext
{
    /// <summary>
    /// Placed verbatim in the meaning field of every summary that Create returns, so the stated
    /// scope travels with the data.
    /// </summary>
    internal const string Meaning = "Behavior flows and rehearsed scenarios are summarized for component preparation: each keeps its identity, purpose and expected outcome; step intents, transitions, visits, parallel tracks and signals stay on the specification. The energy budget, power rails and analog chains are complete. Summaries do not establish verified behavior.";

    /// <summary>
    /// ToArray fixes each projected list when this runs, but energy, powerRails and analogChains
    /// are the same references held by views.
    /// </summary>
    internal static object? Create(SpecificationDesignViews? views)
    {
        // A missing views argument gives no summary at all rather than an empty one.
        if (views is null) return null;
        // inputs, scenarios and parallelTracks stay null when their source is null, because ?.
        // stops before ToArray, while Flows and Steps are enumerated with no such guard.
        return new
        {
            schemaId = views.SchemaId,
            schemaVersion = views.SchemaVersion,
            meaning = Meaning,
            flows = views.Flows.Select(flow => new
            {
                id = flow.Id,
                title = flow.Title,
                kind = flow.Kind,
                purpose = flow.Purpose,
                steps = flow.Steps.Select(step => new { id = step.Id, title = step.Title, lane = step.Lane }).ToArray(),
                inputs = flow.Inputs?.Select(input => new { id = input.Id, title = input.Title, kind = input.Kind, unit = input.Unit }).ToArray()
            }).ToArray(),
            energy = views.Energy,
            powerRails = views.PowerRails,
            analogChains = views.AnalogChains,
            scenarios = views.Scenarios?.Select(scenario => new
            {
                id = scenario.Id,
                title = scenario.Title,
                flowId = scenario.Flow.Id,
                expectedOutcome = scenario.ExpectedOutcome,
                assumptions = scenario.Assumptions,
                inputsMatch = scenario.InputsMatch(views),
                parallelTracks = scenario.ParallelTracks?.Select(track => new { id = track.Id, title = track.Title, flowId = track.Flow.Id }).ToArray()
            }).ToArray()
        };
    }
}
