namespace TorlaVo.AI.Vision;

/// <summary>One rendered view of a board: its id (see <see cref="BoardRenderViews"/>), a title for the prompt and the PNG bytes.</summary>
public sealed record BoardRenderView(string ViewId, string Title, byte[] Png);

/// <summary>
/// The deterministic measurements a render review is anchored to: open connections, our DRC
/// errors, kicad-cli DRC errors (0 when kicad-cli did not run) and the advisory quality overall.
/// </summary>
public sealed record BoardRenderAnchor(int UnconnectedPads, int OurDrcErrors, int KicadCliErrorViolations, double Dqa1Overall);

/// <summary>One problem a render reviewer reported, on a rubric dimension, with the repair it suggests.</summary>
public sealed record BoardRenderFinding(
    string Dimension,
    string Severity,
    string View,
    string RefDes,
    string Net,
    string Location,
    string Issue,
    string SuggestedRepair);

/// <summary>
/// One render-review run: a score per rubric dimension and the findings. A disabled judgment
/// (unusable or incomplete response) carries why.
/// </summary>
public sealed record BoardRenderReviewJudgment(
    IReadOnlyDictionary<string, double> DimensionScores,
    IReadOnlyList<BoardRenderFinding> Findings,
    bool Enabled,
    string? DisabledReason)
{
    public static BoardRenderReviewJudgment Disabled(string reason) =>
        new(new Dictionary<string, double>(), [], Enabled: false, DisabledReason: reason);
}
