using TorlaVo.Core.Model.Schematic;
using TorlaVo.Simulation;

namespace TorlaVo.AI.Ir.Quality;

// Runs a SimulationGate over a design's schematic with the expectations derived by
// SimulationExpectationBuilder.FromDesign, plus any extraExpectations the caller supplies.
// Thin composition only; no SPICE logic lives here.
public static class DesignSimulationGate
{
    public static SimulationGateReport Evaluate(
        BoardDesign design,
        Schematic schematic,
        IReadOnlyList<SimulationExpectation>? extraExpectations = null,
        ISpiceStubProvider? stubProvider = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(schematic);

        List<SimulationExpectation> expectations = SimulationExpectationBuilder.FromDesign(design).ToList();
        // An empty extra list behaves the same as null.
        if (extraExpectations != null && extraExpectations.Count > 0)
        {
            expectations.AddRange(extraExpectations);
        }

        // Results depend only on the gate; this method adds no filtering or deduplication of
        // expectations.
        return SimulationGate.Evaluate(schematic, expectations, stubProvider: stubProvider);
    }

    // Evaluates exactly the caller's expectation set, with nothing derived from a design.
    public static SimulationGateReport EvaluateComplete(
        Schematic schematic,
        IReadOnlyList<SimulationExpectation> expectations,
        ISpiceStubProvider? stubProvider = null)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(expectations);
        return SimulationGate.Evaluate(schematic, expectations, stubProvider: stubProvider);
    }
}
