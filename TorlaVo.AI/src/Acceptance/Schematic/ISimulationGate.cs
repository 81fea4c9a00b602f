using TorlaVo.AI.Ir;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Acceptance.Schematic;

using Schematic = TorlaVo.Core.Model.Schematic.Schematic;

/// <summary>
/// Per-node simulation-when-applicable gate: "run numeric simulation when a
/// datasheet envelope exists". Inputs the schematic and the node's datasheet
/// expectations.
/// </summary>
public interface ISimulationGate
{
    /// <summary>
    /// Expectations are untyped and may be null, in which case no datasheet envelope is available.
    /// </summary>
    SimulationGateReport Evaluate(
        BoardDesign design,
        Schematic schematic,
        object? expectations);
}
