/*
 * Evaluates a schematic subject by handing its design, compiled schematic and expectations to the
 * injected simulation gate, then copying that report's outcome into a GateResult. The work runs
 * synchronously and is returned as an already-completed task. Pass or fail comes only from the
 * report, since no numeric score or threshold is ever set.
 */
#nullable enable
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.AI.Acceptance.Schematic;

/// <summary>
/// Per-schematic simulation acceptance gate. Wraps the existing
/// <see cref="ISimulationGate"/> unchanged; a null <see cref="SchematicAcceptanceSubject.SimulationExpectation"/> yields
/// a passing, skipped result (no expectations for this design).
/// </summary>
public sealed class SimulationAcceptanceGate : IAcceptanceGate<SchematicAcceptanceSubject>
{
    /// <summary>
    /// Does the actual simulation and is consulted only when the subject carries expectations.
    /// </summary>
    private readonly ISimulationGate _sim;

    public SimulationAcceptanceGate(ISimulationGate sim) => _sim = sim;

    public string GateId => "simulation";
    public string GateVersion => "v1";
    public GateCostTier Cost => GateCostTier.Metered;

    public System.Threading.Tasks.Task<GateResult> EvaluateAsync(
        SchematicAcceptanceSubject subject,
        System.Threading.CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(subject);

        if (subject.SimulationExpectation is null)
        {
            // No expectations: allow, note it on the findings surface.
            return System.Threading.Tasks.Task.FromResult(
                new GateResult(
                    GateId,
                    GateVersion,
                    Passed: true,
                    Score01: null,
                    NormalizedThreshold01: null,
                    Findings: new[] { "no simulation expectations for this design" },
                    Execution: GateExecution.SkippedDeterministicFallback));
        }

        // The expectations are known to be non-null here, so the simulator always receives a list.
        var report = _sim.Evaluate(
            subject.Design,
            subject.Schematic,
            subject.SimulationExpectation);

        // Passed and Findings are copied unchanged from the report; Execution is Ran even when the
        // report fails.
        return System.Threading.Tasks.Task.FromResult(
            new GateResult(
                GateId,
                GateVersion,
                Passed: report.Passed,
                Score01: null,
                NormalizedThreshold01: null,
                Findings: report.Findings,
                Execution: GateExecution.Ran));
    }
}
