namespace TorlaVo.Simulation;

/// <summary>
/// Optional knobs on the simulation gate.
///
/// <list type="bullet">
///   <item><description><c>TransientArguments</c> — optional transient analysis
///   arguments.</description></item>
///   <item><description><c>TreatNotEvaluableAsFailure</c> — defaults to
///   <c>true</c>.</description></item>
///   <item><description><c>MaxOutputLines</c> — defaults to 200.</description></item>
/// </list>
/// </summary>
public sealed class SimulationGateOptions
{
    /// <summary>
    /// Left null when not set in an initializer.
    /// </summary>
    public string TransientArguments { get; init; }

    /// <summary>
    /// True unless turned off with an initializer.
    /// </summary>
    public bool TreatNotEvaluableAsFailure { get; init; } = true;

    /// <summary>
    /// 200 unless set otherwise; nothing here checks that it is positive.
    /// </summary>
    public int MaxOutputLines { get; init; } = 200;
}
