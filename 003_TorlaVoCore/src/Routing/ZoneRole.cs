namespace TorlaVo.Core.Routing;

/// <summary>The purpose a zone serves during routing.</summary>
public enum ZoneRole
{
    /// <summary>
    /// RuleArea is zero, so an unset role treats the zone as a rule area.
    /// </summary>
    RuleArea,
    PowerDelivery,
    GroundReference,
    Signal
}
