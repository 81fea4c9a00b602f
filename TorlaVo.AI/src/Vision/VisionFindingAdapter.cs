using System;
using System.Collections.Generic;
using System.Globalization;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Vision;

/// <summary>
/// Translates the vision LLM's qualitative <see cref="VisionIssue"/>s into the deterministic
/// <see cref="QualityViolation"/>s the DesignQualityService merges. This is the seam that keeps
/// scoring anchored to rules: a vision issue becomes a schematic/board violation with a single,
/// deliberately small count penalty.
/// </summary>
public static class VisionFindingAdapter
{
    // Count penalty applied to each mapped vision issue — deliberately small.
    private const double VisionPenalty = 1.0;

    /// <summary>
    /// Converts a schematic vision report's issues to <see cref="QualityViolation"/>s located at the
    /// origin with no items/region — vision reports describe areas, not coordinates.
    /// A disabled report (or one with no issues) maps to an empty list.
    /// </summary>
    public static IReadOnlyList<QualityViolation> ToQualityViolations(SchematicVisionReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // Checking Enabled first means a disabled report maps to nothing whatever its issue list
        // holds; the same guard also returns early for an empty list.
        if (!report.Enabled || report.Issues.Count == 0)
        {
            return [];
        }

        var violations = new List<QualityViolation>(report.Issues.Count);
        for (var i = 0; i < report.Issues.Count; i++)
        {
            var issue = report.Issues[i];
            // The issue index is part of the id, so two issues citing the same principle still get
            // distinct ids, e.g. "vision:x:0" and "vision:x:1".
            var violationId = ViolationIdFor(issue, i);
            var ruleId = RuleIdFor(issue);
            var description = DescriptionFor(issue);
            var severity = SeverityFor(issue);
            var category = CategoryFor(issue.PrincipleId);

            violations.Add(new QualityViolation(
                violationId,
                ruleId,
                description,
                severity,
                category,
                new Vector2L(0, 0),
                [],
                VisionPenalty,
                Region: null,
                WaiverReason: null,
                Confidence: QualityConfidence.Heuristic));
        }

        return violations;
    }

    /// <summary>
    /// Converts a board vision report's issues to <see cref="BoardQualityViolation"/>s, mirroring
    /// <see cref="ToQualityViolations"/>: located at the origin with no items/region.
    /// </summary>
    public static IReadOnlyList<BoardQualityViolation> ToBoardQualityViolations(BoardVisionReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        if (!report.Enabled || report.Issues.Count == 0)
        {
            return [];
        }

        var violations = new List<BoardQualityViolation>(report.Issues.Count);
        for (var i = 0; i < report.Issues.Count; i++)
        {
            var issue = report.Issues[i];
            var violationId = ViolationIdFor(issue, i);
            var ruleId = RuleIdFor(issue);
            var description = DescriptionFor(issue);
            var severity = SeverityFor(issue);
            var category = CategoryFor(issue.PrincipleId);

            // Board violations use the same origin location, empty items and fixed penalty as the
            // schematic path, with a net weight of 1.
            violations.Add(new BoardQualityViolation(
                violationId,
                ruleId,
                description,
                severity,
                category,
                new Vector2L(0, 0),
                [],
                VisionPenalty,
                Region: null,
                Confidence: QualityConfidence.Heuristic,
                NetWeight: 1));
        }

        return violations;
    }

    private static string ViolationIdFor(VisionIssue issue, int index) =>
        string.Create(CultureInfo.InvariantCulture, $"vision:{issue.PrincipleId}:{index}");

    private static string RuleIdFor(VisionIssue issue) => "vision_" + issue.PrincipleId;

    /// <summary>
    /// A blank region gives the bare suggestion; otherwise the region is a prefix, e.g. "R5: move
    /// closer".
    /// </summary>
    private static string DescriptionFor(VisionIssue issue) =>
        string.IsNullOrWhiteSpace(issue.Region)
            ? issue.Suggestion
            : issue.Region + ": " + issue.Suggestion;

    private static DrcSeverity SeverityFor(VisionIssue issue)
    {
        // Only "error" in any letter case is raised to an error; "warning", "info", empty or
        // unknown values all become warnings.
        if (string.Equals(issue.Severity, "error", StringComparison.OrdinalIgnoreCase))
        {
            return DrcSeverity.Error;
        }
        return DrcSeverity.Warning;
    }

    private static QualityCategory CategoryFor(string principleId)
    {
        // Checks run in order and the first substring match wins, so an id containing both "text"
        // and "power" is Readability. Ids matching none fall to Placement.
        if (principleId.Contains("text", StringComparison.OrdinalIgnoreCase))
        {
            return QualityCategory.Readability;
        }
        if (principleId.Contains("documentation", StringComparison.OrdinalIgnoreCase))
        {
            return QualityCategory.Documentation;
        }
        // "wir" matches both "wire" and "wiring".
        if (principleId.Contains("wir", StringComparison.OrdinalIgnoreCase))
        {
            return QualityCategory.WireQuality;
        }
        if (principleId.Contains("power", StringComparison.OrdinalIgnoreCase))
        {
            return QualityCategory.PowerSymbols;
        }
        return QualityCategory.Placement;
    }
}
