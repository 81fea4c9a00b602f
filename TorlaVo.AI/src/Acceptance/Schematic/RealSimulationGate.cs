/*
 * Adapts the simulation library's detailed report into the acceptance layer's report, which holds
 * a pass flag and a list of strings. Evaluate decides which expectations to use, runs the complete
 * simulation check with the optional stub provider, and then flattens the result. In MapReport the
 * line noting that the engine did not run comes first, then one line for each expectation, then
 * one line for each library finding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Quality;
using TorlaVo.Simulation;

namespace TorlaVo.AI.Acceptance.Schematic
{
    /// <summary>
    /// Real <see cref="ISimulationGate"/>: runs the generated schematic through the SPICE
    /// harness and checks each declared simulation expectation against the produced waveforms.
    /// </summary>
    public sealed class RealSimulationGate : ISimulationGate
    {
        public RealSimulationGate(ISpiceStubProvider? stubProvider = null)
        {
            StubProvider = stubProvider;
        }

        /// <summary>Optional stub provider; null auto-selects real ngspice when available.</summary>
        public ISpiceStubProvider? StubProvider { get; }

        public SimulationGateReport Evaluate(BoardDesign design, TorlaVo.Core.Model.Schematic.Schematic schematic, object? expectations)
        {
            ArgumentNullException.ThrowIfNull(design);
            ArgumentNullException.ThrowIfNull(schematic);

            // Any other value, including null or a list of a different element type, silently
            // falls back to expectations derived from the design.
            var expectationList = expectations as IReadOnlyList<SimulationExpectation>
                                  ?? SimulationExpectationBuilder.FromDesign(design);

            var richReport = DesignSimulationGate.EvaluateComplete(schematic, expectationList, StubProvider);
            return MapReport(richReport);
        }

        internal static SimulationGateReport MapReport(TorlaVo.Simulation.SimulationGateReport richReport)
        {
            ArgumentNullException.ThrowIfNull(richReport);

            var findings = new List<string>();
            if (!richReport.EngineRan)
            {
                // The wording depends on whether any expectations were declared, so the reason the
                // engine did not run can be told apart.
                findings.Add(richReport.HasExpectations
                    ? "simulation engine did not run (EngineRan=false); declared expectations could not be evaluated."
                    : "simulation engine did not run (EngineRan=false); no simulation expectations were declared.");
            }
            // Each expectation line reads "<id> [<status>]: <message>".
            findings.AddRange(richReport.PerExpectation.Select(result => $"{result.Expectation.Id} [{result.Status}]: {result.Message}"));
            // A blank detail drops the colon suffix, leaving "[<severity>] <title>".
            findings.AddRange(richReport.Findings.Select(finding => string.IsNullOrWhiteSpace(finding.Detail)
                ? $"[{finding.Severity}] {finding.Title}"
                : $"[{finding.Severity}] {finding.Title}: {finding.Detail}"));

            // The pass flag comes straight from the detailed report; the text lines do not affect
            // it.
            return new SimulationGateReport(richReport.Passed, findings);
        }
    }
}
