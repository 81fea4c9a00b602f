/*
 * Records that describe the outcome of one checklist check. A CheckResult carries the outcome,
 * summary and severity, plus evidence items and cross-probe targets that point at design objects.
 * It also stores the fingerprint it was computed against, and IsStale compares that with a current
 * fingerprint. Evidence can carry its own targets, separate from the result-level Targets list.
 * HasFinding is derived from Outcome and is left out of JSON serialization.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core.Checklists;

public sealed record CheckEvidence
{
    public string Source { get; init; } = "";
    public string Revision { get; init; } = "";
    public string Location { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// A caller-supplied link target for this evidence.
    /// An empty value means &quot;no link&quot;.
    /// </summary>
    public string Uri { get; init; } = "";

    public string Severity { get; init; } = "";

    public string RuleId { get; init; } = "";
    public string Category { get; init; } = "";
    public bool Excluded { get; init; }
    public IReadOnlyList<string> ItemDescriptions { get; init; } = [];
    public int OmittedItemCount { get; init; }
    public IReadOnlyList<CrossProbeTarget> Targets { get; init; } = [];
}

public sealed record CrossProbeTarget
{
    public string ComponentReference { get; init; } = "";
    public string SymbolUuid { get; init; } = "";
    public string FootprintUuid { get; init; } = "";
    public string SheetPath { get; init; } = "";
    public string PinNumber { get; init; } = "";
    public string NetName { get; init; } = "";
    public string BoardItemUuid { get; init; } = "";
    /// <summary>
    /// Both coordinates are nullable, so a target can name an object without giving any position.
    /// </summary>
    public long? XNanometers { get; init; }
    public long? YNanometers { get; init; }
}

public sealed record CheckResult
{
    public string CheckId { get; init; } = "";

    /// <summary>
    /// The default of "not_run" means a freshly built result reports no finding through HasFinding.
    /// </summary>
    public string Outcome { get; init; } = "not_run";

    public string Summary { get; init; } = "";

    public string Severity { get; init; } = "review";

    public IReadOnlyList<CheckEvidence> Evidence { get; init; } = [];
    public IReadOnlyList<CrossProbeTarget> Targets { get; init; } = [];
    public IReadOnlyList<string> MissingInputs { get; init; } = [];
    public IReadOnlyList<string> Assumptions { get; init; } = [];
    public ReviewFingerprint Fingerprint { get; init; } = new();
    public DateTimeOffset CompletedAt { get; init; }
    public string ExecutorVersion { get; init; } = "";

    /// <summary>
    /// True when this result states a finding. <c>Outcome == "failed"</c> is the
    /// sole signal — "warning" and "not_run" never state a finding.
    /// </summary>
    [JsonIgnore]
    public bool HasFinding => Outcome == "failed";

    /// <summary>
    /// A result becomes stale whenever its stored fingerprint and the supplied one compare unequal
    /// under the ReviewFingerprint != operator.
    /// </summary>
    public bool IsStale(ReviewFingerprint current) => Fingerprint != current;
}
