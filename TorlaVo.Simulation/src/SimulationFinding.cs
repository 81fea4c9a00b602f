namespace TorlaVo.Simulation;

/// <summary>Ordered by weight, so sorting descending puts errors first.</summary>
public enum SimulationFindingSeverity
{
    Info,
    Warning,
    Error,
}

/// <summary>One observation of a simulation check: a short title and its detail.</summary>
public sealed record SimulationFinding(
    SimulationFindingSeverity Severity,
    string Title,
    string Detail);

/// <summary>
/// One solved variable: a node voltage (one value at the operating point, one per time point in a
/// transient) or the <c>time</c> axis.
/// </summary>
public sealed record SimulationVector(
    string Name,
    IReadOnlyList<double> Values);
