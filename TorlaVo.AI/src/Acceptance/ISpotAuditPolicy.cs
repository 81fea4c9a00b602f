namespace TorlaVo.AI.Acceptance;

/// <summary>
/// Authoritative-acceptance spot audit. The decision this audit belongs to is
/// authoritative; the audit result is append-only evidence and overrides nothing.
/// An implementation may not mutate, revert, or gate an acceptance decision after the fact.
/// </summary>
public interface ISpotAuditPolicy
{
    /// <summary>(isSpotCheck, chosenMode) for this subject/decision. Pure, sync, no side effects
    /// — implementations that need randomness must draw from an explicitly-seeded source passed at
    /// construction, never the ambient static Random. Must not throw.</summary>
    (bool IsSpotCheck, string? ChosenMode) Decide(
        string subjectId,
        bool accepted,
        IReadOnlyList<GateResult> gates);
}
