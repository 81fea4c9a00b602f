namespace TorlaVo.AI.Telemetry;

/// <summary>
/// A run's token budget and the calls booked against it. A share of the budget
/// (<c>reserveFraction</c>) is held back: <see cref="CanSpend"/> admits a call only while the spent
/// tokens plus its estimate stay within the rest. Thread-safe, so parallel calls can share one
/// ledger.
/// </summary>
public sealed class TokenLedger
{
    private readonly object _gate = new();
    private readonly List<LlmCallUsage> _calls = [];
    private readonly long _spendable;
    private long _spent;

    public TokenLedger(long budgetTokens, double reserveFraction = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(budgetTokens);
        if (reserveFraction is < 0 or >= 1) throw new ArgumentOutOfRangeException(nameof(reserveFraction));
        BudgetTokens = budgetTokens;
        _spendable = budgetTokens - (long)(budgetTokens * reserveFraction);
    }

    public long BudgetTokens { get; }

    public long SpentTokens { get { lock (_gate) return _spent; } }

    /// <summary>Tokens still spendable, never negative.</summary>
    public long RemainingTokens { get { lock (_gate) return Math.Max(0, _spendable - _spent); } }

    public IReadOnlyList<LlmCallUsage> Calls { get { lock (_gate) return _calls.ToArray(); } }

    /// <summary>True when <paramref name="estimatedTokens"/> more fit within the spendable budget.</summary>
    public bool CanSpend(string stage, long estimatedTokens)
    {
        ArgumentNullException.ThrowIfNull(stage);
        lock (_gate) return estimatedTokens <= _spendable - _spent;
    }

    public void Record(LlmCallUsage usage)
    {
        ArgumentNullException.ThrowIfNull(usage);
        lock (_gate)
        {
            _calls.Add(usage);
            _spent += (long)usage.InputTokens + usage.OutputTokens;
        }
    }
}
