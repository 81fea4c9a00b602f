namespace TorlaVo.AI.Acceptance;

/// <summary>
/// The outcome of an acceptance pipeline for one subject: whether it was accepted and whether the
/// spot-audit policy asks for a human look (with the policy's reason).
/// </summary>
public sealed record AcceptanceVerdict(
    string SubjectId,
    bool Accepted,
    bool SpotAuditRequired,
    string? SpotAuditReason)
{
    /// <summary>Each gate's result, in the order the gates ran.</summary>
    public IReadOnlyList<GateResult> Gates { get; init; } = [];
}
