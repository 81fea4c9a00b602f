namespace TorlaVo.Core.Routing;

/// <summary>The electrical treatment applied to a net while routing.</summary>
public enum ElectricalModel
{
    /// <summary>
    /// Signal is zero, so nets default to plain signal treatment.
    /// </summary>
    Signal,
    Power,
    Impedance
}
