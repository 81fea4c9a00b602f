namespace TorlaVo.Core.Routing;

/// <summary>What distinguishes one alternative route from the primary attempt.</summary>
public enum AlternativeRole
{
    /// <summary>
    /// PrimaryWidth is zero, so an unset role denotes the primary attempt's width.
    /// </summary>
    PrimaryWidth,
    SweepWidth,
    OppositeLayer
}
