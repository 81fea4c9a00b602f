namespace TorlaVo.KiCad.Core;

/// <summary>The relationship produced by evaluating a linked editor against current Companion geometry.</summary>
public sealed record CompanionWindowFollowResult(
    CompanionWindowArrangement? Arrangement,
    bool Changed,
    string? DetachedReason = null)
{
    /// <summary>
    /// Attached exactly when an arrangement exists; otherwise DetachedReason may say why.
    /// </summary>
    public bool IsAttached => Arrangement is not null;
}
