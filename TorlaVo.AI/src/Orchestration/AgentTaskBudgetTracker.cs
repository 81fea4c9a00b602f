/*
 * Keeps one run inside three limits: attempts, wall-clock time and estimated tokens. Time is
 * measured from when the tracker is built, tokens are recorded into a TokenLedger, and the attempt
 * count is guarded by a lock. TryStartAttempt checks time and tokens first, then reserves an
 * attempt inside the lock. TryRecordEstimatedTokens adds usage and reports whether time or tokens
 * have run out. ToDisplayText renders the current progress against each limit.
 */
using TorlaVo.AI.Telemetry;

namespace TorlaVo.AI.Orchestration;

/// <summary>
/// Atomic per-run budget owner. Attempt reservation prevents concurrent
/// AgentTask callers from exceeding the same hard envelope.
/// </summary>
public sealed class AgentTaskBudgetTracker
{
    private const string Route = "coordinator";
    private const string Stage = "autonomous-task";
    private readonly TimeProvider _timeProvider;
    private readonly long _startedTimestamp;
    private readonly TokenLedger _tokens;
    private readonly object _gate = new();
    private int _attempts;

    public AgentTaskBudgetTracker(
        AgentTaskBudget budget,
        TimeProvider? timeProvider = null)
    {
        Budget = budget ?? throw new ArgumentNullException(nameof(budget));
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Captured once here, so Elapsed counts from the tracker's construction and not from the
        // first attempt.
        _startedTimestamp = _timeProvider.GetTimestamp();
        _tokens = new TokenLedger(budget.MaxTokens, 0);
    }

    public AgentTaskBudget Budget { get; }

    public int Attempts
    {
        get
        {
            lock (_gate) return _attempts;
        }
    }

    public long SpentTokens => _tokens.SpentTokens;
    public TimeSpan Elapsed => _timeProvider.GetElapsedTime(_startedTimestamp);

    /// <summary>
    /// Reserves one planner/executor/critic iteration. Callers must stop
    /// actuation when this returns false. The attempt cap is checked in the
    /// same critical section as reservation, preventing concurrent oversubscription.
    /// </summary>
    public bool TryStartAttempt(out string? reason)
    {
        // The check outside the lock can be stale, so the attempt cap is checked again under the
        // lock. For example, with MaxAttempts 3, two callers may both see 2 here, but only the
        // first one to enter the lock reaches 3.
        reason = GetExceededReason();
        if (reason is not null) return false;

        lock (_gate)
        {
            if (_attempts >= Budget.MaxAttempts)
            {
                reason = $"attempt budget reached ({Budget.MaxAttempts}/{Budget.MaxAttempts})";
                return false;
            }
            _attempts++;
        }

        return true;
    }

    public bool TryRecordEstimatedTokens(int tokens, out string? reason)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(tokens);
        // A zero count records nothing but still returns the current time and token verdict.
        if (tokens > 0)
            _tokens.Record(new LlmCallUsage(
                Route, Stage, tokens, 0,
                TokensAreEstimated: true, TimeSpan.Zero));
        reason = GetResourceExceededReason();
        return reason is null;
    }

    public string? GetExceededReason()
    {
        var resource = GetResourceExceededReason();
        if (resource is not null) return resource;
        lock (_gate)
        {
            return _attempts >= Budget.MaxAttempts
                ? $"attempt budget reached ({_attempts}/{Budget.MaxAttempts})"
                : null;
        }
    }

    private string? GetResourceExceededReason()
    {
        // Time is checked before tokens, so when both limits are exhausted the wall-clock reason
        // is the one reported.
        if (Elapsed >= Budget.MaxWallClock)
            return $"wall-clock budget reached ({FormatDuration(Budget.MaxWallClock)})";

        var spentTokens = SpentTokens;
        if (spentTokens >= Budget.MaxTokens)
            return $"token budget reached ({spentTokens}/{Budget.MaxTokens})";

        return null;
    }

    public string ToDisplayText()
    {
        var elapsed = Elapsed;
        return $"Attempts {Attempts}/{Budget.MaxAttempts} · " +
            $"Time {FormatDuration(elapsed)}/{FormatDuration(Budget.MaxWallClock)} · " +
            $"Tokens ~{SpentTokens:N0}/{Budget.MaxTokens:N0}";
    }

    /// <summary>
    /// Switches format at one hour. For example, 90 minutes gives "1h 30m" and 125 seconds gives
    /// "2m 5s".
    /// </summary>
    private static string FormatDuration(TimeSpan value) =>
        value.TotalHours >= 1
            ? $"{(int)value.TotalHours}h {value.Minutes}m"
            : $"{(int)value.TotalMinutes}m {value.Seconds}s";
}
