namespace TorlaVo.Core.Routing;

/// <summary>Which routing step issued a design-rule check.</summary>
public enum DrcCallSite
{
    /// <summary>
    /// Baseline is zero, so an unset call site reads as Baseline.
    /// </summary>
    Baseline,
    PerCandidate,
    ViaBaseline,
    ViaProbe,
    MultiViaProbe
}
