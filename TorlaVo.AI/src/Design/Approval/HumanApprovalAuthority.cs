namespace TorlaVo.AI.Design.Approval;

/// <summary>
/// Separates real approvals from test approvals.
/// </summary>
public enum HumanApprovalAuthorityClass
{
    Production,
    Test
}

public interface IHumanApprovalProvider
{
    /// <summary>
    /// Obtains one exact-action authority. Implementations must never satisfy the request from a
    /// prior exchange, stored answer, UI option name, model text, OrbitDock status or live state.
    /// </summary>
    Task<HumanAuthorityContext> RequestApprovalAsync(
        HumanApprovalRequest request,
        CancellationToken cancellationToken = default);
}
