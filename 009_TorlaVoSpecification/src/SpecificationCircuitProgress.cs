namespace TorlaVo.Specification;

/// <summary>Interim findings of a circuit run: a summary, the facts read, the model calls made, the research map and the drawings retained.</summary>
public sealed record SpecificationCircuitProgress(
    string Summary,
    IReadOnlyList<SpecificationCircuitFact> Facts,
    IReadOnlyList<SpecificationCircuitExchange> Exchanges,
    SpecificationCircuitResearch? Research,
    IReadOnlyList<SpecificationCircuitVisual>? Visuals)
{
    /// <summary>The frozen plan these findings belong to; clients refuse findings of another plan.</summary>
    public SpecificationRunPlanIdentity? Plan { get; init; }

    public void Validate()
    {
        // More than 96 exchanges is never archived, so it is not shown either.
        if (Summary is null || Facts is null || Facts.Any(fact => fact is null) ||
            Exchanges is null || Exchanges.Count > 96 || Exchanges.Any(exchange => exchange is null))
            throw new InvalidDataException("The circuit progress is invalid.");
        Research?.Validate();
        if (Visuals is not null) SpecificationCircuitVisual.Validate(Visuals, Facts, Research);
    }
}
