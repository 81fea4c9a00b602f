namespace TorlaVo.AI.Acceptance.Board;

/// <summary>
/// The board-tier acceptance pipeline: the deterministic board gate plus a spot-audit
/// policy, sampling by default.
/// </summary>
public static class BoardAcceptancePipeline
{
    /// <summary>
    /// Without a supplied policy, spot audits sample at 0.1 with alwaysAudit off; the deterministic
    /// gate is the only gate.
    /// </summary>
    public static AcceptancePipeline<BoardAcceptanceSubject> Create(
        double qualityFloor, ISpotAuditPolicy? spotAudit = null)
        => new(
            new IAcceptanceGate<BoardAcceptanceSubject>[] { new BoardDeterministicGate(qualityFloor) },
            spotAudit ?? new SamplingSpotAuditPolicy(0.1, alwaysAudit: false));
}
