namespace TorlaVo.Simulation;

/// <summary>
/// Complete outcome of a simulation-gate run. Deliberately separate from
/// <see cref="SimulationReport"/> so the gate can be richer (pass/fail per
/// expectation) without mutating the existing simulation contract that
/// external consumers (CLI, Copilot, dashboards) already depend on.
/// </summary>
public sealed record SimulationGateReport(
    IReadOnlyList<SimulationExpectationResult> PerExpectation,
    IReadOnlyList<SimulationFinding> Findings,
    bool EngineRan,
    string Deck)
{
    /// <summary>Whether the run evaluated at least one expectation.</summary>
    public bool HasExpectations => PerExpectation.Count > 0;

    /// <summary>
    /// Whether the run passed. A run is only considered passed when the
    /// engine actually ran, at least one expectation was declared, and
    /// every declared expectation either passed, or was reported as
    /// <see cref="SimulationExpectationStatus.NotEvaluable"/> with
    /// <see cref="TreatNotEvaluableAsFailure"/> disabled.
    /// </summary>
    public bool Passed
    {
        get
        {
            // A run with no engine or no expectations fails, because otherwise the empty loop
            // below would return true with nothing checked.
            if (!EngineRan || !HasExpectations)
            {
                return false;
            }

            foreach (var result in PerExpectation)
            {
                switch (result.Status)
                {
                    case SimulationExpectationStatus.Pass:
                        continue;
                    // With the default strict setting, NotEvaluable misses this guard and fails
                    // through the default branch.
                    case SimulationExpectationStatus.NotEvaluable when !TreatNotEvaluableAsFailure:
                        continue;
                    // Fail, and any status not matched above, stops at the first such result.
                    default:
                        return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// When true, <see cref="SimulationExpectationStatus.NotEvaluable"/>
    /// counts against the gate. Default is the strict setting; clear it
    /// to surface expectations that cannot be evaluated on a partial
    /// extraction without failing the gate.
    /// </summary>
    public bool TreatNotEvaluableAsFailure { get; init; } = true;
}
