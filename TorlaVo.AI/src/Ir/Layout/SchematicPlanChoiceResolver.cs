namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Completes a base planner's plan against the requested block-variant choices. The base planner
/// lays every block in its one default form and observes no variant occurrence, so a
/// compatibility request (no choices) passes its plan through unchanged, while every forced
/// choice is reported as an occurrence the plan never realized and the attempt fails.
/// </summary>
internal sealed class SchematicPlanChoiceResolver
{
    private readonly SchematicPlanChoiceVector _choices;

    internal SchematicPlanChoiceResolver(SchematicPlanChoiceVector choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        _choices = choices;
    }

    internal SchematicPlanBuildResult Complete(SchematicLayoutPlan basePlan)
    {
        ArgumentNullException.ThrowIfNull(basePlan);
        if (_choices.IsCompatibility)
        {
            return new SchematicPlanBuildResult(basePlan, _choices, SchematicPlanChoiceVector.Compatibility, []);
        }
        return new SchematicPlanBuildResult(
            null,
            _choices,
            null,
            _choices.Choices.Select(choice => new SchematicPlanOccurrenceCensusEntry(
                choice.Occurrence,
                choice.CandidateId,
                null,
                SchematicPlanOccurrenceDisposition.OccurrenceNotRealized,
                [])));
    }
}
