namespace TorlaVo.AI.Acceptance;

/// <summary>
/// Cost/evidence tier. Input-driving checks are Deterministic (evidence-complete,
/// reproducible, never sampled); Metered checks may call the LLM and draw from the
/// per-run budget.
/// </summary>
public enum GateCostTier
{
    /// <summary>
    /// Deterministic gates are never sampled or budgeted; only Metered gates may spend the per-run
    /// budget.
    /// </summary>
    Deterministic,
    Metered
}

/// <summary>
/// Uniform acceptance-gate contract for both pillars (schematic and board). A gate is a
/// pure-ish async function of an artifact view produced by what already ran, so gates
/// derive from existing artifacts and never re-execute tools or trigger a generation step.
/// </summary>
public interface IAcceptanceGate<in TSubject>
{
    /// <summary>Versioned identity, e.g. "schematic.apl_residual", "board.enhanced_dqa". Stable for sampling buckets/audit rows.</summary>
    string GateId { get; }

    /// <summary>Bump when the gate's evidence semantics change (invalidates prior verdict cache).</summary>
    string GateVersion { get; }

    /// <summary>
    /// Callers use this to decide whether evaluating the gate may draw from the LLM budget.
    /// </summary>
    GateCostTier Cost { get; }

    /// <summary>
    /// Evaluate the gate against the existing artifact. Must be evidence-complete and MUST NOT re-run
    /// generation/mutation. Must not mutate the subject. Missing prerequisite evidence must be a
    /// structural gate on the producing artifact, not something the gate works around.
    /// </summary>
    Task<GateResult> EvaluateAsync(TSubject subject, CancellationToken ct);
}
