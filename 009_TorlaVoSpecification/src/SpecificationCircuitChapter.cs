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
}
