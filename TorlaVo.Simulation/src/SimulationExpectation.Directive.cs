namespace TorlaVo.Simulation;

public readonly partial record struct SimulationExpectation
{
    /// <summary>
    /// An expectation parsed from an <c>EXPECT</c> directive (<see cref="SimulationExpectationParser"/>);
    /// the directive's text is its rationale unless one is given.
    /// </summary>
    public SimulationExpectation(
        string id,
        SimulationExpectationKind kind,
        string node,
        string? referenceNode,
        double expectedValue,
        double relativeTolerance,
        double absoluteTolerance,
        double? atTimeSeconds,
        string originalDirective,
        string? rationale = null)
        : this(id, kind, node, referenceNode, expectedValue, relativeTolerance, absoluteTolerance, atTimeSeconds,
            rationale ?? originalDirective)
    {
    }
}
