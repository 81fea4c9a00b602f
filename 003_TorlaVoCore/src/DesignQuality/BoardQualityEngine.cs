using TorlaVo.Core.DesignQuality.BoardRules;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.DesignQuality;

/// <summary>An input a board rule could not measure: where (scope), why (code, detail) and which items.</summary>
public sealed record BoardQualityCoverageExclusion(string Scope, string Code, string Detail, IReadOnlyList<BoardItem> Items);

/// <summary>How much of the board one rule could review.</summary>
public sealed record BoardQualityRuleCoverage(
    string RuleId,
    int EligibleInputCount,
    int MeasuredInputCount,
    IReadOnlyList<BoardQualityCoverageExclusion> Exclusions);

/// <summary>Outcome of a board quality run: scores, severity counts, violations and rule coverage.</summary>
public sealed record BoardQualityScore(
    double Overall,
    IReadOnlyDictionary<QualityCategory, double> Subscores,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<string> CappedRuleIds,
    IReadOnlyList<BoardQualityViolation> Violations,
    IReadOnlyList<BoardQualityRuleCoverage> RuleCoverage)
{
    /// <summary>Scores violations over a board of the given footprint count; excluded violations cost nothing.</summary>
    public static BoardQualityScore From(
        IReadOnlyList<BoardQualityViolation> violations,
        int footprintCount,
        IReadOnlyList<BoardQualityRuleCoverage> ruleCoverage)
    {
        ArgumentNullException.ThrowIfNull(violations);
        ArgumentNullException.ThrowIfNull(ruleCoverage);
        var (overall, subscores, errors, warnings, capped) = QualityScoring.Compute(violations.Where(violation => !violation.IsExcluded)
            .Select(violation => (violation.RuleId, violation.Category, violation.Penalty * violation.NetWeight, violation.Severity)), footprintCount);
        return new BoardQualityScore(overall, subscores, errors, warnings, capped, violations, ruleCoverage);
    }
}

/// <summary>Runs the board quality rules and scores what they find.</summary>
public sealed class BoardQualityEngine
{
    private readonly IReadOnlyList<IBoardQualityRule> _rules;

    public BoardQualityEngine(IEnumerable<IBoardQualityRule> rules)
    {
        _rules = QualityScoring.UniqueRules(rules, rule => rule.Id, "Board");
    }

    public IReadOnlyList<IBoardQualityRule> Rules => _rules;

    public static BoardQualityEngine CreateDefault() => new(
    [
        new PassiveValueNoNumericRule(),
        new PolarityMarkMissingRule()
    ]);

    /// <summary>
    /// Runs every rule, applies severity overrides and confidence ceilings, marks violations that
    /// the settings exclude or waive and rules the profile exempts from the score, and scores the rest.
    /// Every rule reviews each footprint, which its coverage records.
    /// </summary>
    public BoardQualityScore Run(Board board, QualitySettings settings)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(settings);
        var context = new BoardQualityContext(settings, board);
        var excluded = settings.ExcludedViolationIds.ToHashSet(StringComparer.Ordinal);
        var exempt = settings.Profile.ScoreExemptRuleIds.ToHashSet(StringComparer.Ordinal);
        var violations = new List<BoardQualityViolation>();
        var coverage = new List<BoardQualityRuleCoverage>();
        foreach (var rule in _rules)
        {
            foreach (var violation in rule.Check(board, context))
            {
                violations.Add(violation with
                {
                    Severity = QualityScoring.EffectiveSeverity(settings, violation.RuleId, violation.Severity, violation.Confidence),
                    IsExcluded = excluded.Contains(violation.ViolationId) || exempt.Contains(violation.RuleId) ||
                                 settings.Waivers.ContainsKey(violation.ViolationId)
                });
            }
            coverage.Add(new BoardQualityRuleCoverage(rule.Id, board.Footprints.Count, board.Footprints.Count, []));
        }
        return BoardQualityScore.From(violations, board.Footprints.Count, coverage);
    }
}
