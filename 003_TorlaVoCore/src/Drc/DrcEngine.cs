using TorlaVo.Core.Drc.Rules;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.Drc;

/// <summary>
/// Runs design rules over a board, applying the settings' mode, severity overrides, exclusions
/// and per-rule limits. With RefillZonesBeforeCheck the board's zones are refilled first (the
/// board is changed), as KiCad does; otherwise they are checked with the fill the board holds.
/// </summary>
public sealed class DrcEngine(IReadOnlyList<IDrcRule> rules)
{
    public IReadOnlyList<IDrcRule> Rules { get; } = rules;

    /// <summary>Rules checking connectivity alone; the only ones run in ConnectivityOnly mode.</summary>
    static readonly HashSet<string> ConnectivityRules = [UnconnectedItemsRule.RuleId, DanglingTrackRule.RuleId, DanglingViaRule.RuleId];

    public static DrcEngine CreateDefault() => new([
        new UnconnectedItemsRule(),
        new ClearanceRule(),
        new TrackWidthRule(),
        new DanglingTrackRule(),
        new DanglingViaRule(),
        new StrandedThermalRule(),
    ]);

    public DrcResult Run(Board board, DrcSettings settings)
    {
        if (settings.RefillZonesBeforeCheck) ZoneFiller.FillAllZones(board);
        var violations = new List<DrcViolation>();
        foreach (var rule in Rules)
        {
            if (settings.Mode == DrcMode.ConnectivityOnly && !ConnectivityRules.Contains(rule.Id)) continue;
            var severity = settings.SeverityOverrides.TryGetValue(rule.Id, out var chosen) ? chosen : rule.DefaultSeverity;
            if (severity == DrcSeverity.Ignore) continue;
            IEnumerable<DrcViolation> found = rule.Check(board, settings);
            if (settings.ApplyErrorLimits) found = found.Take(settings.MaxViolationsPerRule);
            violations.AddRange(found.Select(v => v with
            {
                Severity = severity,
                IsExcluded = settings.ExcludedViolationIds.Contains(v.ViolationId),
            }));
        }
        return new DrcResult(violations);
    }
}
