namespace TorlaVo.Core.Routing.Scheduling;

/// <summary>The priority tier of a routing task.</summary>
public enum RoutingTier
{
    FanoutEscape = 0,
    /// <summary>
    /// BgaInnerRow is declared second but has the value 8, so sort by value, not declaration order.
    /// </summary>
    BgaInnerRow = 8,
    LengthMatchedBus = 1,
    DifferentialPair = 2,
    ImpedanceControlled = 3,
    AntennaFeed = 4,
    Power = 5,
    GeneralDigital = 6,
    GroundReturn = 7
}
