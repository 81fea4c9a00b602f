namespace TorlaVo.Core.Routing.Scheduling;

/// <summary>The stage of a routing run.</summary>
public enum RoutingPhase
{
    /// <summary>
    /// BgaFanout is zero, so an unset phase reads as BgaFanout.
    /// </summary>
    BgaFanout,
    CriticalSignal,
    StandardSignal,
    PowerGround
}
