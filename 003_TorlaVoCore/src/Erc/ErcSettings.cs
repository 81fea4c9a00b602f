namespace TorlaVo.Core.Erc;

/// <summary>
/// What an ERC run reports: per-rule severity overrides and violations the user excluded.
/// </summary>
public sealed class ErcSettings
{
    /// <summary>Severity per rule id, replacing the rule's default.</summary>
    public Dictionary<string, ErcSeverity> SeverityOverrides { get; set; } = new(StringComparer.Ordinal);
    /// <summary>Violation ids the user excluded; they are still reported, marked excluded.</summary>
    public HashSet<string> ExcludedViolationIds { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>How serious an electrical-rule finding is; Ignore turns a rule off.</summary>
public enum ErcSeverity
{
    Error,
    Warning,
    Ignore
}
