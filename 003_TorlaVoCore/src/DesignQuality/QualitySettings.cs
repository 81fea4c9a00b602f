using TorlaVo.Core.Drc;

namespace TorlaVo.Core.DesignQuality;

/// <summary>
/// Named scoring policy: per-rule severity overrides, rules left out of the score, the highest
/// severity a finding of each confidence may keep, and an optional pinned schematic grid.
/// </summary>
public sealed record QualityProfile
{
    /// <summary>Default policy: every rule scores, heuristic findings are capped at warnings.</summary>
    public static QualityProfile Default { get; } = new()
    {
        Name = "default",
        ConfidenceCeilings = new Dictionary<QualityConfidence, DrcSeverity> { [QualityConfidence.Heuristic] = DrcSeverity.Warning }
    };

    /// <summary>
    /// Policy for generated schematics: drawn on the 50 mil (1.27 mm) grid, and findings that only
    /// a heuristic produced are capped at warnings.
    /// </summary>
    public static QualityProfile Generated { get; } = new()
    {
        Name = "generated",
        PinnedGridIu = 12_700,
        ConfidenceCeilings = new Dictionary<QualityConfidence, DrcSeverity> { [QualityConfidence.Heuristic] = DrcSeverity.Warning }
    };

    /// <summary>Policy for generated boards: heuristic findings capped at warnings, medium ones at errors.</summary>
    public static QualityProfile BoardGenerated { get; } = new()
    {
        Name = "board-generated",
        ConfidenceCeilings = new Dictionary<QualityConfidence, DrcSeverity>
        {
            [QualityConfidence.Medium] = DrcSeverity.Error,
            [QualityConfidence.Heuristic] = DrcSeverity.Warning
        }
    };

    public string Name { get; init; } = "default";

    /// <summary>Grid in schematic internal units every item must sit on, or null for no pinned grid.</summary>
    public long? PinnedGridIu { get; init; }

    public IReadOnlyDictionary<string, DrcSeverity> SeverityOverrides { get; init; } = new Dictionary<string, DrcSeverity>(StringComparer.Ordinal);

    public IReadOnlyList<string> ScoreExemptRuleIds { get; init; } = [];

    public IReadOnlyDictionary<QualityConfidence, DrcSeverity> ConfidenceCeilings { get; init; } = new Dictionary<QualityConfidence, DrcSeverity>();

    /// <summary>
    /// Severity a finding keeps: the rule's override if any, else its own, lowered to the ceiling
    /// of its confidence.
    /// </summary>
    public DrcSeverity EffectiveSeverity(string ruleId, DrcSeverity severity, QualityConfidence confidence)
    {
        var result = SeverityOverrides.TryGetValue(ruleId, out var overridden) ? overridden : severity;
        return ConfidenceCeilings.TryGetValue(confidence, out var ceiling) && Rank(result) > Rank(ceiling) ? ceiling : result;
    }

    private static int Rank(DrcSeverity severity) => severity switch
    {
        DrcSeverity.Error => 2,
        DrcSeverity.Warning => 1,
        _ => 0
    };
}

/// <summary>What a quality run scores against: the profile, per-violation exclusions, waivers and overrides.</summary>
public sealed record QualitySettings
{
    public QualityProfile Profile { get; init; } = QualityProfile.Default;

    /// <summary>Per-rule severities applied after the profile's.</summary>
    public IReadOnlyDictionary<string, DrcSeverity> SeverityOverrides { get; init; } = new Dictionary<string, DrcSeverity>(StringComparer.Ordinal);

    /// <summary>Violation IDs left out of the score.</summary>
    public IReadOnlyCollection<string> ExcludedViolationIds { get; init; } = [];

    /// <summary>Accepted violations by ID, with the reason they were accepted.</summary>
    public IReadOnlyDictionary<string, string> Waivers { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The fabrication capability class the run is scored for.</summary>
    public FabProfile Fab { get; init; } = FabProfile.MainstreamPrototype;

    /// <summary>Footprints the run treats as placed by the user, by reference.</summary>
    public IReadOnlyList<TorlaVo.Core.Model.Layout.FixedPlacement> FixedPlacements { get; init; } = [];
}
