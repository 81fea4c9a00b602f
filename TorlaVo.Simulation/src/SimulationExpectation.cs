namespace TorlaVo.Simulation;

/// <summary>
/// Kind of behavioural assertion that can be made against a simulated
/// circuit. Expectations are what upgrade a simulation from "did Spice run"
/// to "does this circuit behave the way the designer meant".
/// </summary>
public enum SimulationExpectationKind
{
    /// <summary>
    /// Assert the steady-state voltage at <see cref="SimulationExpectation.Node"/>
    /// is within tolerance of <see cref="SimulationExpectation.ExpectedValue"/>.
    /// </summary>
    NodeVoltageOp,

    /// <summary>
    /// Assert the steady-state voltage between <see cref="SimulationExpectation.Node"/>
    /// and <see cref="SimulationExpectation.ReferenceNode"/> is within tolerance.
    /// This is the common case for supply rails relative to ground.
    /// </summary>
    DifferentialVoltage,

    /// <summary>
    /// Assert the steady-state DC current through a named voltage source is
    /// within tolerance. Useful for rail loading checks; <c>ExpectedValue</c>
    /// uses Spice's sign convention before <see cref="SimulationSignConvention"/>
    /// normalisation (from + through the source).
    /// </summary>
    OperatingPointCurrent,

    /// <summary>
    /// Assert the transient solution at <see cref="SimulationExpectation.Node"/>
    /// matches <see cref="SimulationExpectation.ExpectedValue"/> at time
    /// <see cref="SimulationExpectation.AtTimeSeconds"/> within tolerance.
    /// </summary>
    NodeVoltageSettled,

    /// <summary>Assert the ratio V(Node)/V(ReferenceNode, else the deck's supply) is within tolerance.</summary>
    DividerRatio,

    /// <summary>Assert the rail at Node has settled to ExpectedValue by AtTimeSeconds.</summary>
    RailSettlesWithin,
}

/// <summary>
/// Single behavioural assertion. Tolerances compose as
/// <c>|actual - expected| &lt;= max(AbsoluteTolerance, RelativeTolerance * |expected|)</c>.
/// </summary>
public readonly partial record struct SimulationExpectation(
    string Id,
    SimulationExpectationKind Kind,
    string Node,
    string? ReferenceNode,
    double ExpectedValue,
    double RelativeTolerance,
    double AbsoluteTolerance,
    double? AtTimeSeconds,
    string Rationale);
