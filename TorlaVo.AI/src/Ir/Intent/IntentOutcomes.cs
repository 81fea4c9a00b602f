namespace TorlaVo.AI.Ir.Intent;

/// <summary>One intent compile: the compile that ships, whether the intent was accepted into it,
/// the reconciled intent it was compiled under, and the guard's reasons.</summary>
public sealed record IntentCompileOutcome(
    CompileResult Result, bool IntentAccepted, ReconciledIntent? Intent, IReadOnlyList<string> GuardReasons);

/// <summary>
/// What the layout intent orchestration shipped: the outcome, where its plan came from (cache,
/// author or none), every author attempt, how many author rounds ran, the intent the accepted plan
/// dropped without a guard finding provoking it, how many drops a finding did provoke, and whether
/// the restore round ran.
/// </summary>
public sealed class IntentOrchestrationResult(
    IntentCompileOutcome outcome,
    string Provenance,
    IReadOnlyList<string> Attempts,
    int AuthorRounds,
    IReadOnlyList<string> UnprovokedDroppedDetails,
    int ImplicatedDropCount,
    bool RestoreRoundRan)
{
    public IntentCompileOutcome Outcome { get; } = outcome;
    public string PlanSource { get; } = Provenance;
    public IReadOnlyList<string> AuthorAttempts { get; } = Attempts;
    public int RefineRounds { get; } = AuthorRounds;
    public IReadOnlyList<string> UnprovokedIntentDrops { get; } = UnprovokedDroppedDetails;
    public int ImplicatedIntentDropCount { get; } = ImplicatedDropCount;
    public bool RestoreRoundRan { get; } = RestoreRoundRan;

    /// <summary>The reconciler's repair notes on the shipped intent.</summary>
    public IReadOnlyList<string> Repairs => Outcome.Intent is { } intent ? intent.Repairs : [];
}
