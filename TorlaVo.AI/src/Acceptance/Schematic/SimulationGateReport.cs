namespace TorlaVo.AI.Acceptance.Schematic;

/// <summary>
/// What an <see cref="ISimulationGate"/> hands the acceptance pipeline: the verdict and its
/// findings as text. <see cref="RealSimulationGate.MapReport"/> reshapes the simulation part's
/// richer <see cref="TorlaVo.Simulation.SimulationGateReport"/> into it.
/// </summary>
public sealed record SimulationGateReport(bool Passed, IReadOnlyList<string> Findings);
