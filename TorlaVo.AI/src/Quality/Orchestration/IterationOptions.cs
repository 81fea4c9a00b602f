namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>How a quality-iteration loop runs: its round limit, whether agenda items are scored one by one, and its token budget.</summary>
public sealed class IterationOptions
{
    /// <summary>Rounds the loop runs at most.</summary>
    public int MaxRounds { get; init; } = 3;

    /// <summary>Score each delta-append item on its own before the round applies them (the counterfactual label).</summary>
    public bool CounterfactualScoring { get; init; }

    /// <summary>Tokens the loop may spend; no new round starts once the ledger has spent this many.</summary>
    public long BudgetTokens { get; init; }
}
