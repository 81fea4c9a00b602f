namespace TorlaVo.Core.Routing.Intent;

/// <summary>Whether stored design intent may be applied to routing.</summary>
public enum DesignIntentGateStatus
{
    /// <summary>
    /// Disabled is zero, so a default gate status never reads as Ready.
    /// </summary>
    Disabled,
    NoIntent,
    Stale,
    Unconfirmed,
    Ready
}
