namespace TorlaVo.Core.Routing.Intent;

/// <summary>What was done with one design-intent item.</summary>
public enum IntentItemAction
{
    /// <summary>
    /// Applied is zero, so a default action reads as already applied.
    /// </summary>
    Applied,
    ConfirmRequired,
    ShadowOnly,
    SkippedInvalid,
    SkippedLowConfidence,
    SkippedUnsupported,
    SkippedStale,
    SkippedOff
}
