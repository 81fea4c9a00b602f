using System.Globalization;
using TorlaVo.AI.Ir.Quality;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Intent;

public static class IntentCandidateGuard
{
    private static readonly string[] s_layoutRegressionPrefixes =
    {
        "LAYOUT-INTEGRITY:",
        "LAYOUT: symbol bounding boxes overlap",
        "LAYOUT: content box",
        "LAYOUT: content width",
        "LAYOUT: content height",
    };

    // Stable prefix of the candidate-grew-the-page check's reason string, so
    // consumers that key off the substring reference the same const.
    internal const string PageGrowthReasonPrefix = "candidate grew the page";

    // The generated-schematic profile with the support-component locality
    // rule additionally exempted from scoring; every other rule and the
    // overall weights still apply.
    internal static readonly QualityProfile IntentPlaneScoringProfile =
        QualityProfile.Generated with
        {
            ScoreExemptRuleIds = QualityProfile.Generated.ScoreExemptRuleIds
                .Concat(new[]
                {
                    "support_component_locality",
                })
                .ToArray(),
        };

    public static IntentGuardVerdict Evaluate(
        BoardDesign design,
        DesignSpec? spec,
        Schematic baseline,
        Schematic candidate,
        IReadOnlyList<string> baselineWarnings,
        IReadOnlyList<string> candidateWarnings)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(baselineWarnings);
        ArgumentNullException.ThrowIfNull(candidateWarnings);

        var reasons = new List<string>();

        // 1) The candidate must design-gate clean: zero ERC errors and a
        //    connectivity partition that still matches the declared intent.
        AssembledDesignGateReport gate = AssembledDesignGate.Evaluate(design, candidate);
        // Any nonzero ERC count rejects the candidate outright, whatever the baseline's count was.
        if (gate.ErcErrors != 0)
            reasons.Add($"candidate has {gate.ErcErrors} ERC error(s)");
        if (!gate.ConnectivityConsistent)
            reasons.Add("candidate's connectivity partition no longer matches the design's declared intent");

        // 2) When a spec is given, the design must fully cover its parts and
        //    realize all of its nets.
        if (spec is not null)
        {
            SpecFidelityReport actual = SpecFidelityAnalyzer.Analyze(spec, design);
            // A null coverage or realization is skipped rather than treated as failure; anything
            // below 1.0 rejects, with the missing items listed.
            if (actual.Coverage is { } actualCoverage && actualCoverage < 1.0)
                reasons.Add($"spec coverage dropped to {actualCoverage:P0} " +
                            $"(missing parts: {string.Join(", ", actual.MissingParts)})");
            if (actual.NetRealization is { } actualRealization && actualRealization < 1.0)
                reasons.Add($"spec net realization dropped to {actualRealization:P0} " +
                            $"(missing nets: {string.Join(", ", actual.MissingNets)})");
        }

        // 3) Design-quality score must not regress vs the baseline.
        SchematicAnnotationRecord record = SchematicAnnotationBuilder.RecordFlatMembership(design);
        SchematicQualityAnnotations baselineAnnotations = SchematicAnnotationBuilder.Reattach(record, baseline);
        SchematicQualityAnnotations candidateAnnotations = SchematicAnnotationBuilder.Reattach(record, candidate);
        // Both runs use the same profile and sheet name so the two overall scores are comparable.
        var settings = new QualitySettings { Profile = IntentPlaneScoringProfile };
        SchematicQualityEngine engine = SchematicQualityEngine.CreateDefault();
        SchematicQualityScore candidateScore = engine.Run(candidate, settings, candidateAnnotations, netGraph: null, sheetName: "root");
        SchematicQualityScore baselineScore = engine.Run(baseline, settings, baselineAnnotations, netGraph: null, sheetName: "root");
        // A tie passes; only a strictly lower candidate score is a regression.
        if (candidateScore.Overall < baselineScore.Overall)
        {
            // Invariant culture keeps reason strings stable across machine locales, e.g. "0.85"
            // rather than "0,85".
            string candFmt = candidateScore.Overall.ToString("F2", CultureInfo.InvariantCulture);
            string baseFmt = baselineScore.Overall.ToString("F2", CultureInfo.InvariantCulture);
            string baseReason = $"DQA regressed: candidate {candFmt} < baseline {baseFmt}";
            // Append a short per-violation diff so a regression report names
            // which rules actually got worse, not just the two overall numbers.
            var newViolations = DescribeTopNewViolations(candidateScore.Violations, baselineScore.Violations);
            if (newViolations.Count > 0)
                baseReason += $"; new violations: {string.Join(" | ", newViolations)}";
            reasons.Add(baseReason);
        }

        // 4) No new layout regressions vs the baseline: a warning prefix the
        //    candidate reports but the baseline did not.
        foreach (string prefix in s_layoutRegressionPrefixes)
        {
            bool candHas = candidateWarnings.Any(w => w.StartsWith(prefix, StringComparison.Ordinal));
            bool baseHas = baselineWarnings.Any(w => w.StartsWith(prefix, StringComparison.Ordinal));
            if (candHas && !baseHas)
                reasons.Add($"candidate introduces a new layout regression ('{prefix}') the baseline did not have");
        }

        // 5) Reject a candidate whose paper is larger (by area) than the
        //    baseline's.
        (long baselineWidth, long baselineHeight) = SchematicGeometry.PaperSizeMm(baseline.Paper, baseline.IsPortraitPaper);
        (long candidateWidth, long candidateHeight) = SchematicGeometry.PaperSizeMm(candidate.Paper, candidate.IsPortraitPaper);
        // Area, not each side, is compared, so rotating the same paper to portrait is not growth,
        // e.g. 297×210 vs 210×297 gives equal area.
        long baselineArea = baselineWidth * baselineHeight;
        long candidateArea = candidateWidth * candidateHeight;
        if (candidateArea > baselineArea)
            reasons.Add($"{PageGrowthReasonPrefix} from {FormatPageLabel(baseline.Paper, baseline.IsPortraitPaper)} " +
                        $"to {FormatPageLabel(candidate.Paper, candidate.IsPortraitPaper)}");

        // All checks run and every failure is collected, so a rejection lists every reason rather
        // than the first.
        return new IntentGuardVerdict(reasons.Count == 0, reasons);
    }

    private static string FormatPageLabel(string paper, bool portrait)
        => portrait ? paper + "-portrait" : paper;

    /// <summary>Describes the violations the candidate has beyond the
    /// baseline's, keyed by rule id.</summary>
    private static List<string> DescribeTopNewViolations(
        IReadOnlyList<QualityViolation> candidateViolations,
        IReadOnlyList<QualityViolation> baselineViolations)
        => QualityViolationDiff.DescribeTopNewViolations(
            candidateViolations,
            baselineViolations,
            v => v.RuleId,
            v => v.Description,
            v => v.Penalty);

    /// <summary>One formatted description of a single rule's new
    /// violations.</summary>
    internal static string FormatViolationEntry(string ruleId, string? description, int count)
        => QualityViolationDiff.FormatViolationEntry(ruleId, description, count);
}
