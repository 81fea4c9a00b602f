namespace TorlaVo.Core.Power.Selection;

/// <summary>Standard preferred-value series for passive components.</summary>
public enum ESeriesKind
{
    /// <summary>
    /// The number gives the values per decade: 6, 12, 24 or 96.
    /// </summary>
    E6,
    E12,
    E24,
    E96
}
