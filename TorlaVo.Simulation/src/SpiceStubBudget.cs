namespace TorlaVo.Simulation;

/// <summary>
/// A per-agent-run cap on live authoring calls. Generation counts attempts, not only
/// successes: a stub that fails revalidation still cost a call. Once exhausted, no
/// further authoring call is granted.
/// </summary>
public sealed class SpiceStubBudget
{
    private int _consumedAuthoringCalls;

    /// <param name="maxAuthoringCallsPerRun">
    /// The hard cap on live authoring calls across an entire agent run.
    /// </param>
    /// <param name="maxAttemptsPerPart">
    /// The hard cap on authoring attempts for any one part within a run.
    /// </param>
    public SpiceStubBudget(int maxAuthoringCallsPerRun, int maxAttemptsPerPart)
    {
        // Zero is allowed and makes every call fail, which turns authoring off.
        ArgumentOutOfRangeException.ThrowIfNegative(maxAuthoringCallsPerRun);
        ArgumentOutOfRangeException.ThrowIfNegative(maxAttemptsPerPart);

        MaxAuthoringCallsPerRun = maxAuthoringCallsPerRun;
        MaxAttemptsPerPart = maxAttemptsPerPart;
    }

    public int MaxAuthoringCallsPerRun { get; }

    public int MaxAttemptsPerPart { get; }

    /// <summary>
    /// This never goes negative, because consumption stops at the cap.
    /// </summary>
    public int RemainingAuthoringCalls => MaxAuthoringCallsPerRun - _consumedAuthoringCalls;

    public bool TryConsumeAuthoringCall()
    {
        // Not thread-safe: concurrent callers could both pass the check and overshoot the cap.
        if (_consumedAuthoringCalls >= MaxAuthoringCallsPerRun)
            return false;

        // Attempts count whether or not the authored stub later validates.
        _consumedAuthoringCalls++;
        return true;
    }
}
