namespace TorlaVo.Core.Power.Selection;

/// <summary>The criterion used to rank converter topologies.</summary>
public enum TopologyCriterion
{
    /// <summary>
    /// Mirrors DesignPriority member for member; keep both in step if values are cast between them.
    /// </summary>
    Size,
    Cost,
    Simplicity,
    Consumption,
    Efficiency
}
