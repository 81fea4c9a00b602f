namespace TorlaVo.Core.Routing.Intent;

/// <summary>Validation result for one design-intent item.</summary>
public enum IntentVerdict
{
    /// <summary>
    /// Valid is zero, so a default verdict reads as accepted.
    /// </summary>
    Valid,
    Rejected,
    NotApplicable
}
