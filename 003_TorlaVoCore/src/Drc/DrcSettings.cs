namespace TorlaVo.Core.Drc;

/// <summary>
/// What a DRC run checks and how it reports.
/// </summary>
public sealed class DrcSettings
{
    public DrcMode Mode { get; set; } = DrcMode.Full;
    /// <summary>Refill copper zones before checking, so fills match the current tracks.</summary>
    public bool RefillZonesBeforeCheck { get; set; } = true;
    /// <summary>Stop each rule after <see cref="MaxViolationsPerRule"/> findings.</summary>
    public bool ApplyErrorLimits { get; set; } = true;
    public int MaxViolationsPerRule { get; set; } = 200;
    /// <summary>Severity per rule id, replacing the rule's default.</summary>
    public Dictionary<string, DrcSeverity> SeverityOverrides { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Violation ids the user excluded; they are still reported, marked excluded.</summary>
    public HashSet<string> ExcludedViolationIds { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>Which rules a DRC run applies.</summary>
public enum DrcMode
{
    /// <summary>Every rule.</summary>
    Full,
    /// <summary>Only the connectivity rules (unconnected items, dangling tracks and vias).</summary>
    ConnectivityOnly
}
