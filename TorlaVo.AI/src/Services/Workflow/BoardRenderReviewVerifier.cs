using System.Globalization;
using TorlaVo.AI.Acceptance.Board;
using TorlaVo.AI.Models.Workflow;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Reviews the committed board artifact through the render review recorded in its gate report,
/// adding advisory findings at the board placement gate. Without a board artifact or a render
/// review, the gate is left untouched. The verifier never mutates the board and never blocks on
/// the review itself.
/// Judge "error" and "warning" dimension findings are both surfaced, clamped to Warning because the
/// judge is statistically calibrated, not ground truth; the promoted overall score, when present,
/// is recorded in the report summary.
/// </summary>
public sealed class BoardRenderReviewVerifier : IStageVerifier
{
    /// <summary>
    /// Caps the surfaced findings that follow the summary, so one gate gets at most 13 findings
    /// including the Info summary.
    /// </summary>
    public const int MaxSurfacedFindings = 12;

    public WorkflowStage Stage => WorkflowStage.BoardPlacement;

    public IReadOnlyList<ReviewFinding> Verify(DesignWorkflow workflow)
    {
        System.ArgumentNullException.ThrowIfNull(workflow);

        string? path = BoardDeterministicVerifier.FindBoardArtifact(workflow);
        if (path is null)
        {
            return System.Array.Empty<ReviewFinding>();
        }

        BoardGateReport? report = BoardGateReport.TryLoad(path);
        BoardGateReport.RenderReviewSection? review = report?.RenderReview;
        if (review is null)
        {
            return System.Array.Empty<ReviewFinding>();
        }

        // The overall score is added only when the review holds a promoted value; 7.25 is shown as
        // "; overall 7.3".
        string promoted = review.TryGetPromotedOverall(out double overall)
            ? string.Create(CultureInfo.InvariantCulture, $"; overall {overall:F1}")
            : string.Empty;
        var findings = new List<ReviewFinding>
        {
            Finding(
                "Info",
                "Shadow board render review (advisory, never blocking): " +
                DescribeScores(review) + promoted + string.Create(
                    CultureInfo.InvariantCulture,
                    $"; {review.Findings.Count} finding(s); model {review.ModelId}, rubric {review.RubricVersion}."))
        };

        var seen = new HashSet<(string Dimension, string Issue)>();
        int surfaced = 0;
        // Sorting by dimension, then issue, with ordinal comparison makes both the surfaced set
        // and its order the same from run to run, whatever order the review stored them in.
        foreach (BoardGateReport.RenderReviewFinding finding in review.Findings
                     .OrderBy(f => f.Dimension, System.StringComparer.Ordinal)
                     .ThenBy(f => f.Issue, System.StringComparer.Ordinal))
        {
            // The cap counts only findings actually added, so skipped duplicates do not use up the
            // limit.
            if (surfaced >= MaxSurfacedFindings)
            {
                break;
            }

            // Findings count as duplicates when the dimension matches and the issue text matches
            // after case and whitespace are normalized; only the first one is kept.
            if (!seen.Add((finding.Dimension, NormalizeIssue(finding.Issue))))
            {
                continue;
            }

            findings.Add(Finding(ClampSeverity(finding.Severity), Describe(finding)));
            surfaced++;
        }

        return findings;
    }

    /// <summary>
    /// A null separator array splits on any whitespace, so "Trace  Too\tClose" normalizes to "trace
    /// too close".
    /// </summary>
    private static string NormalizeIssue(string issue)
        => string.Join(' ', issue.ToLowerInvariant().Split((char[])null!, System.StringSplitOptions.RemoveEmptyEntries));

    private static string DescribeScores(BoardGateReport.RenderReviewSection review)
        => string.Join(
            " ",
            review.DimensionScores
                .OrderBy(kv => kv.Key, System.StringComparer.Ordinal)
                .Select(kv => string.Create(CultureInfo.InvariantCulture, $"{kv.Key}={kv.Value:F0}")));

    /// <summary>
    /// Both error and warning become Warning, and any other value, including an unknown one,
    /// becomes Info, so a review can never raise a blocking severity.
    /// </summary>
    internal static string ClampSeverity(string judgeSeverity)
        => string.Equals(judgeSeverity, "error", System.StringComparison.OrdinalIgnoreCase) ||
           string.Equals(judgeSeverity, "warning", System.StringComparison.OrdinalIgnoreCase)
            ? "Warning"
            : "Info";

    private static string Describe(BoardGateReport.RenderReviewFinding finding)
    {
        // Empty context fields are dropped, so the parenthesized location list holds only the
        // view, reference, net and location values that are present.
        string[] parts = new[] { finding.View, finding.RefDes, finding.Net, finding.Location }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToArray();
        string repair = string.IsNullOrWhiteSpace(finding.SuggestedRepair)
            ? string.Empty
            : " Suggested repair: " + finding.SuggestedRepair + ".";
        return "[shadow render review " + finding.Dimension + "] " + finding.Issue +
               (parts.Length > 0 ? " (" + string.Join(", ", parts) + ")." : ".") + repair;
    }

    private static ReviewFinding Finding(string severity, string description)
        => new()
        {
            Stage = nameof(WorkflowStage.BoardPlacement),
            Severity = severity,
            Description = description
        };
}
