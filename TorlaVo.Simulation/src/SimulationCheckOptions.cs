namespace TorlaVo.Simulation;

public sealed class SimulationCheckOptions
{
    // MARK: Public properties

    public bool RunOperatingPoint { get; set; } = true;

    // When null, the checker falls back to its own default transient window. The headless
    // sidecar instead derives a bounded window from the agent's own declared settle times
    // (see SimulationGate.DeriveTransientArguments).
    public string? TransientArguments { get; set; }

    /// <summary>
    /// This is in volts; solved values beyond it are flagged as suspicious.
    /// </summary>
    public double SuspiciousVoltageThreshold { get; set; } = 1000;

    public int MaxOutputLines { get; set; } = 200;

    public double AnalyticRelativeTolerance { get; set; } = 0.10;

    public double AnalyticAbsoluteToleranceVolts { get; set; } = 0.1;

    public double AnalyticLedForwardVoltage { get; set; } = 2.0;

    public double AnalyticDiodeForwardVoltage { get; set; } = 0.7;
}
