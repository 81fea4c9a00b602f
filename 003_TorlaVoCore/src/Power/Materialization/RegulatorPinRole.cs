namespace TorlaVo.Core.Power.Materialization;

/// <summary>The function of one regulator pin.</summary>
public enum RegulatorPinRole
{
    /// <summary>
    /// Vin is zero, so a default pin role reads as the input pin.
    /// </summary>
    Vin,
    Vout,
    Gnd,
    Enable,
    Feedback,
    Switch,
    Boot
}
