namespace TorlaVo.Core.Routing.Guidance;

/// <summary>How far learned route hints may influence routing.</summary>
public enum MlLayerMode
{
    /// <summary>
    /// Off is zero, so learned hints have no influence unless they are enabled.
    /// </summary>
    Off,
    Shadow,
    Assist,
    Active
}
