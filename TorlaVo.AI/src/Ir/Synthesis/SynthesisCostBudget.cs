/*
 * Caps authoring calls at a ceiling fixed at construction; each successful TryConsumeAuthoringCall
 * spends one slot, and every call after that is refused.
 */
namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// Process-local authoring-call budget for live model calls inside one synthesis run.
/// </summary>
public sealed class SynthesisCostBudget
{
    private readonly int _maxAuthoringCalls;
    private int _consumedAuthoringCalls;

    public SynthesisCostBudget(int maxAuthoringCalls, bool dryRun)
    {
        if (maxAuthoringCalls < 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxAuthoringCalls),
                maxAuthoringCalls,
                "maxAuthoringCalls must be non-negative.");
        }

        _maxAuthoringCalls = maxAuthoringCalls;
        DryRun = dryRun;
    }

    public bool DryRun { get; }

    public bool TryConsumeAuthoringCall()
    {
        // With a max of 0 no call is granted; with 2, the first two calls return true and the
        // third returns false without incrementing the count.
        if (_consumedAuthoringCalls >= _maxAuthoringCalls)
        {
            return false;
        }

        _consumedAuthoringCalls++;
        return true;
    }
}
