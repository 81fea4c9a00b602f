namespace TorlaVo.Core.Power.Requirements;

/// <summary>What the user values most in the power design.</summary>
public enum DesignPriority
{
    /// <summary>
    /// Uses the same member names and order as TopologyCriterion, so integer casts between them
    /// line up.
    /// </summary>
    Size,
    Cost,
    Simplicity,
    Consumption,
    Efficiency
}
