namespace TorlaVo.Simulation;

/// <summary>Outcome of evaluating a single <see cref="SimulationExpectation"/>.</summary>
public enum SimulationExpectationStatus
{
    /// <summary>
    /// Pass is the only status the gate always accepts, whatever TreatNotEvaluableAsFailure is set
    /// to.
    /// </summary>
    Pass,
    /// <summary>
    /// Fail always fails the gate; clearing TreatNotEvaluableAsFailure excuses only NotEvaluable.
    /// </summary>
    Fail,
    /// <summary>
    /// The expectation could not be evaluated — node missing from the circuit,
    /// engine did not run, or transient result is required but not
    /// configured. Counts against the gate unless
    /// <see cref="SimulationGateReport.TreatNotEvaluableAsFailure"/> is cleared.
    /// </summary>
    NotEvaluable,
}

/// <summary>Typed outcome of a single expectation evaluated against a live simulation.</summary>
public sealed record SimulationExpectationResult(
    SimulationExpectation Expectation,
    SimulationExpectationStatus Status,
    double? ActualValue,
    double? AbsoluteError,
    double AppliedTolerance,
    string? Message);
