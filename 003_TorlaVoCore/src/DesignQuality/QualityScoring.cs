using TorlaVo.Core.Drc;

namespace TorlaVo.Core.DesignQuality;

/// <summary>
/// Turns penalties into 0–100 scores. Each rule's penalty is capped at <see cref="RulePenaltyCap"/>
/// so one noisy rule cannot sink the score; a score is 100 / (1 + penalty / size), where size is
/// the number of reviewed parts (at least 1), so the same defect density scores the same on small
/// and large designs.
/// </summary>
internal static class QualityScoring
{
    internal const double RulePenaltyCap = 10.0;

    internal static double Score(double penalty, int size) => 100.0 / (1.0 + penalty / Math.Max(1, size));

    /// <summary>
    /// Capped penalty per rule and category, the error and warning counts, and the IDs of the rules
    /// that hit the cap.
    /// </summary>
    internal static (double Overall, IReadOnlyDictionary<QualityCategory, double> Subscores, int ErrorCount, int WarningCount, IReadOnlyList<string> CappedRuleIds) Compute(
        IEnumerable<(string RuleId, QualityCategory Category, double Penalty, DrcSeverity Severity)> counted, int size)
    {
        var scored = counted.ToArray();
        var byRule = scored.GroupBy(item => item.RuleId, StringComparer.Ordinal).ToArray();
        var capped = byRule.Where(group => group.Sum(item => item.Penalty) > RulePenaltyCap)
            .Select(group => group.Key).Order(StringComparer.Ordinal).ToArray();
        // A capped rule's penalty is scaled down in every category it reported in.
        var scaled = byRule.SelectMany(group =>
        {
            var total = group.Sum(item => item.Penalty);
            var factor = total > RulePenaltyCap ? RulePenaltyCap / total : 1.0;
            return group.Select(item => (item.Category, Penalty: item.Penalty * factor));
        }).ToArray();
        var subscores = Enum.GetValues<QualityCategory>().ToDictionary(
            category => category,
            category => Score(scaled.Where(item => item.Category == category).Sum(item => item.Penalty), size));
        return (Score(scaled.Sum(item => item.Penalty), size), subscores,
            scored.Count(item => item.Severity == DrcSeverity.Error), scored.Count(item => item.Severity == DrcSeverity.Warning), capped);
    }

    /// <summary>Severity after the profile's and the settings' overrides and the confidence ceiling.</summary>
    internal static DrcSeverity EffectiveSeverity(QualitySettings settings, string ruleId, DrcSeverity severity, QualityConfidence confidence)
    {
        var result = settings.Profile.EffectiveSeverity(ruleId, severity, confidence);
        return settings.SeverityOverrides.TryGetValue(ruleId, out var overridden) ? overridden : result;
    }

    /// <summary>The rules as an array, after checking that no two share an ID.</summary>
    internal static T[] UniqueRules<T>(IEnumerable<T> rules, Func<T, string> id, string kind)
    {
        ArgumentNullException.ThrowIfNull(rules);
        var array = rules.ToArray();
        if (array.Select(id).Distinct(StringComparer.Ordinal).Count() != array.Length)
            throw new ArgumentException($"{kind} quality rule IDs must be unique.", nameof(rules));
        return array;
    }
}
