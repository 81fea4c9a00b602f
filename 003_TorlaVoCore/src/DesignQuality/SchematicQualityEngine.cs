using TorlaVo.Core.Drc;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality;

/// <summary>How one rule's run on one sheet ended.</summary>
public enum SchematicQualityRuleExecutionStatus
{
    Unknown,
    Unevaluated,
    Executed,
    Passed,
    Failed,
    NotApplicable,
    Suppressed,
    Masked,
    Missing,
    Incomplete,
    DegradedInvalidation,
    PanelUnavailable,
    Error
}

/// <summary>How a rule was kept from scoring.</summary>
public enum QualityRuleSuppressionKind
{
    /// <summary>The rule's effective severity is Ignore.</summary>
    EffectiveIgnore
}

/// <summary>What made a rule's effective severity Ignore.</summary>
public enum QualityRuleSuppressionSource
{
    RuleDefault,
    ProfileOverride,
    ConfidenceCeiling,
    UserOverride
}

/// <summary>A rule kept from scoring, how and by what.</summary>
public sealed record QualityRuleSuppression(string RuleId, QualityRuleSuppressionKind Kind, QualityRuleSuppressionSource Source);

/// <summary>Why a rule applied to a sheet, by evidence code.</summary>
public sealed record QualityRuleApplicabilityEvidence(string EvidenceCode);

/// <summary>One rule's run on one sheet: status, findings, suppression, applicability and diagnostics.</summary>
public sealed record SchematicQualityRuleResult(
    string SheetName,
    string RuleId,
    SchematicQualityRuleExecutionStatus Status,
    IReadOnlyList<QualityViolation> Findings,
    QualityRuleSuppression? Suppression = null,
    QualityRuleApplicabilityEvidence? ApplicabilityEvidence = null,
    string? DiagnosticCode = null,
    string? Diagnostic = null);

/// <summary>Outcome of a schematic quality run: scores, severity counts, violations and per-rule results.</summary>
public sealed record SchematicQualityScore(
    double Overall,
    IReadOnlyDictionary<QualityCategory, double> Subscores,
    int ErrorCount,
    int WarningCount,
    IReadOnlyList<string> CappedRuleIds,
    IReadOnlyList<QualityViolation> Violations,
    IReadOnlyList<SchematicQualityRuleResult> RuleResults)
{
    /// <summary>Scores violations over a sheet with the given number of reviewed symbols; excluded violations cost nothing.</summary>
    public static SchematicQualityScore From(
        IReadOnlyList<QualityViolation> violations,
        int symbolCount,
        IReadOnlyList<SchematicQualityRuleResult> ruleResults)
    {
        ArgumentNullException.ThrowIfNull(violations);
        var (overall, subscores, errors, warnings, capped) = QualityScoring.Compute(violations.Where(violation => !violation.IsExcluded)
            .Select(violation => (violation.RuleId, violation.Category, violation.Penalty, violation.Severity)), symbolCount);
        return new SchematicQualityScore(overall, subscores, errors, warnings, capped, violations, ruleResults);
    }
}

/// <summary>Runs the schematic quality rules over a sheet and scores what they find.</summary>
public sealed class SchematicQualityEngine
{
    private readonly IReadOnlyList<ISchematicQualityRule> _rules;

    public SchematicQualityEngine(IEnumerable<ISchematicQualityRule> rules)
    {
        _rules = QualityScoring.UniqueRules(rules, rule => rule.Id, "Schematic");
    }

    public IReadOnlyList<ISchematicQualityRule> Rules => _rules;

    public static SchematicQualityEngine CreateDefault() => new(
    [
        new DanglingOrNearMissWireRule(),
        new CrystalLoadCapsPresentRule(),
        new CrystalAtXtalPinsRule(),
        new SymbolOverlapRule(),
        new MinSymbolSpacingRule(),
        new SymbolOverlapsWireRule(),
        new AllContentWithinSheetFrameRule(),
        new NetCornerBudgetRule(),
        new BlockLocalWireCrossingsRule()
    ]);

    /// <summary>
    /// Runs every rule on the sheet. A rule whose effective severity is Ignore is suppressed and
    /// not run; a rule that throws is recorded as an error. Severities follow the profile, the
    /// settings and the confidence ceilings; violations the settings exclude or waive, and those of
    /// rules the profile exempts, are kept but not scored. The score is normalised by the number
    /// of non-power symbols.
    /// </summary>
    public SchematicQualityScore Run(
        Schematic schematic,
        QualitySettings settings,
        SchematicQualityAnnotations? annotations = null,
        SchematicNetGraph? netGraph = null,
        string? sheetName = null)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(settings);
        var geometry = SchematicGeometry.Build(schematic);
        var context = new SchematicQualityContext(settings, netGraph ?? SchematicNetGraph.Build(schematic), geometry, annotations, sheetName);
        var sheet = sheetName ?? "root";
        var excluded = settings.ExcludedViolationIds.ToHashSet(StringComparer.Ordinal);
        var exempt = settings.Profile.ScoreExemptRuleIds.ToHashSet(StringComparer.Ordinal);
        var violations = new List<QualityViolation>();
        var results = new List<SchematicQualityRuleResult>();
        foreach (var rule in _rules)
        {
            if (Suppression(rule, settings) is { } suppression)
            {
                results.Add(new SchematicQualityRuleResult(sheet, rule.Id, SchematicQualityRuleExecutionStatus.Suppressed, [], suppression));
                continue;
            }

            IReadOnlyList<QualityViolation> found;
            try
            {
                found = rule.Check(schematic, context);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or KeyNotFoundException or FormatException)
            {
                results.Add(new SchematicQualityRuleResult(sheet, rule.Id, SchematicQualityRuleExecutionStatus.Error, [],
                    DiagnosticCode: exception.GetType().Name, Diagnostic: exception.Message));
                continue;
            }

            var findings = found.Select(violation =>
            {
                var waiver = settings.Waivers.TryGetValue(violation.ViolationId, out var reason) ? reason : null;
                var scoreExempt = exempt.Contains(violation.RuleId);
                return violation with
                {
                    Severity = QualityScoring.EffectiveSeverity(settings, violation.RuleId, violation.Severity, violation.Confidence),
                    WaiverReason = waiver ?? violation.WaiverReason,
                    IsLocallyWaived = violation.WaiverReason is not null,
                    IsScoreExempt = scoreExempt,
                    SheetPath = sheet,
                    IsExcluded = scoreExempt || excluded.Contains(violation.ViolationId) || waiver is not null || violation.WaiverReason is not null
                };
            }).ToArray();
            violations.AddRange(findings);
            results.Add(new SchematicQualityRuleResult(sheet, rule.Id,
                findings.Length == 0 ? SchematicQualityRuleExecutionStatus.Passed : SchematicQualityRuleExecutionStatus.Failed, findings));
        }
        var symbolCount = schematic.Symbols.Count(symbol => !geometry.IsPowerSymbol(symbol));
        return SchematicQualityScore.From(violations, symbolCount, results);
    }

    /// <summary>The suppression that keeps the rule from running, when its effective severity is Ignore.</summary>
    private static QualityRuleSuppression? Suppression(ISchematicQualityRule rule, QualitySettings settings)
    {
        QualityRuleSuppressionSource? source =
            settings.SeverityOverrides.TryGetValue(rule.Id, out var user) ? (user == DrcSeverity.Ignore ? QualityRuleSuppressionSource.UserOverride : null) :
            settings.Profile.SeverityOverrides.TryGetValue(rule.Id, out var profile) ? (profile == DrcSeverity.Ignore ? QualityRuleSuppressionSource.ProfileOverride : null) :
            rule.DefaultSeverity == DrcSeverity.Ignore ? QualityRuleSuppressionSource.RuleDefault :
            settings.Profile.ConfidenceCeilings.TryGetValue(rule.Confidence, out var ceiling) && ceiling == DrcSeverity.Ignore ? QualityRuleSuppressionSource.ConfidenceCeiling :
            null;
        return source is { } value ? new QualityRuleSuppression(rule.Id, QualityRuleSuppressionKind.EffectiveIgnore, value) : null;
    }
}
