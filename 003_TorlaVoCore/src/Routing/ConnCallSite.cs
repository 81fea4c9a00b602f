namespace TorlaVo.Core.Routing;

/// <summary>Which routing step issued a connectivity query.</summary>
public enum ConnCallSite
{
    EndpointTouches,
    AreConnected,
    NetFullyConnected,
    JunctionTrim,
    /// <summary>
    /// Other covers any connectivity query that is not issued by the steps above.
    /// </summary>
    Other
}
