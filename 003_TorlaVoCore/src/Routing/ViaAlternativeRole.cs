namespace TorlaVo.Core.Routing;

/// <summary>The kind of via an alternative route tries.</summary>
internal enum ViaAlternativeRole
{
    /// <summary>
    /// This enum is internal to the assembly; BlindVia is zero and is the default.
    /// </summary>
    BlindVia,
    InnerLayerVia,
    ThroughVia,
    InnerLayerSingleVia
}
