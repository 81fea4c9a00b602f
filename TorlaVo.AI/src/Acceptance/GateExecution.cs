namespace TorlaVo.AI.Acceptance;

/// <summary>
/// How a gate came to (not) run for a subject. An errored gate must never be
/// indistinguishable from a passed one.
/// </summary>
public enum GateExecution
{
    /// <summary>
    /// Skipped and Errored values let reports tell an unrun or failed gate apart from one that ran.
    /// </summary>
    Ran,
    SkippedDeterministicFallback,
    SkippedUpstreamFailure,
    Errored
}
