namespace TorlaVo.AI.Orchestration;

/// <summary>
/// Hard envelope for one autonomous workbench run. The run is a task, not a
/// conversation: reaching the budget returns partial progress instead of
/// invoking another LLM/tool attempt.
/// </summary>
public sealed class AgentTaskBudget
{
    public AgentTaskBudget(int maxAttempts, TimeSpan maxWallClock, int maxTokens)
    {
        // Every limit must be positive: a run with zero attempts, zero time or zero tokens could
        // never start, so it is rejected here rather than stopping silently later.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxAttempts, 1);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maxWallClock, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(maxTokens, 0);
        MaxAttempts = maxAttempts;
        MaxWallClock = maxWallClock;
        MaxTokens = maxTokens;
    }

    public int MaxAttempts { get; }
    public TimeSpan MaxWallClock { get; }
    public int MaxTokens { get; }
}
