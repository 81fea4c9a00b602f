namespace TorlaVo.AI.Acceptance.Review;

/// <summary>
/// An <see cref="ILlmBudget"/> capping the NUMBER of LLM gate evaluations.
/// Each successful <see cref="TryReserve"/> consumes one unit; once the cap is reached every
/// further reservation is refused.
/// </summary>
public sealed class CallCappedBudget : ILlmBudget
{
    private readonly int _cap;
    /// <summary>
    /// Counts reservations only; units are never returned, and the counter is not synchronized
    /// across threads.
    /// </summary>
    private int _reserved;

    /// <summary>
    /// Constructs the cap. A negative <paramref name="cap"/> throws. A cap of 0 is valid:
    /// every reservation is rejected, so no judge call ever fires.
    /// </summary>
    public CallCappedBudget(int cap)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cap);
        _cap = cap;
    }

    /// <summary>
    /// Reserves one unit of budget (LLM gate evaluation) or rejects it. Returns <c>true</c>
    /// only if the reservation succeeds; once <c>_cap</c> reservations have been made, every
    /// later call returns <c>false</c> without changing state.
    /// </summary>
    public bool TryReserve()
    {
        // Fail closed once the cap is reached (or immediately when the cap is 0).
        if (_reserved >= _cap)
        {
            return false;
        }

        // Cannot overflow, since it never exceeds the non-negative cap.
        _reserved++;

        return true;
    }
}
