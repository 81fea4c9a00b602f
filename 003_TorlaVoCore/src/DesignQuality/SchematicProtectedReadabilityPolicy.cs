using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality;

/// <summary>
/// The protected readability oracle (schematic-protected-readability/v2): the readability rules
/// a generated schematic must pass on every sheet of its hierarchy. A protected rule cannot be
/// waived, excluded or switched off: every violation it finds is a finding, and every suppression
/// of it (an effective Ignore from the settings, profile, rule default or confidence ceiling) is
/// recorded as an unauthorized suppression.
/// </summary>
public static class SchematicProtectedReadabilityPolicy
{
    public const string RuleSetId = "schematic-protected-readability";
    public const string OracleVersion = "v2";

    /// <summary>The protected rules: the Readability-category rules of the schematic quality rules.</summary>
    public static SchematicQualityEngine CreateEngine() => new(
    [
        new SymbolOverlapRule(),
        new TextNotOverlappingRule(),
        new WireThroughTextRule(),
        new BlockLocalWireCrossingsRule(),
    ]);

    /// <summary>
    /// Runs the protected rules on every sheet of the hierarchy (each once, annotations on the
    /// root) and gathers each rule's result per sheet, the findings and the suppressions.
    /// </summary>
    public static SchematicProtectedReadabilityEvaluation EvaluateAuthority(
        Schematic root,
        QualitySettings settings,
        SchematicQualityAnnotations? annotations = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(settings);
        var engine = CreateEngine();
        var sheets = SchematicHierarchy.EnumerateSheets(root);
        var results = new List<SchematicQualityRuleResult>();
        var findings = new List<SchematicProtectedReadabilityFinding>();
        var suppressions = new List<SchematicProtectedReadabilitySuppression>();
        foreach (var sheet in sheets)
        {
            var score = engine.Run(
                sheet.Schematic,
                settings,
                ReferenceEquals(sheet.Schematic, root) ? annotations : null,
                sheetName: sheet.Path);
            foreach (var result in score.RuleResults)
            {
                results.Add(result);
                if (result.Suppression is { } suppression)
                    suppressions.Add(new SchematicProtectedReadabilitySuppression(sheet.Path, suppression));
                findings.AddRange(result.Findings.Select(violation => new SchematicProtectedReadabilityFinding(sheet.Path, violation)));
            }
        }

        return new SchematicProtectedReadabilityEvaluation(
            [.. sheets.Select(sheet => sheet.Path)],
            results,
            findings,
            suppressions);
    }
}
