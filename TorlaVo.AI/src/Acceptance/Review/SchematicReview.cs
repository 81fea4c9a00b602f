using TorlaVo.AI.Vision;

namespace TorlaVo.AI.Acceptance.Review;

/// <summary>
/// What a schematic review judge is asked: the rendered PNG with its content hash, the rule ids the
/// deterministic phase found violated (the seed), the review mode and the vision tier.
/// </summary>
public sealed record SchematicReviewRequest(
    byte[] RenderPng,
    string RenderHash,
    IReadOnlyList<string> SeedRuleIds,
    ReviewMode Mode,
    VisionTier Tier);

/// <summary>
/// A judge's review of one render: the overall score, a score per dimension, the issues it cited
/// and the corpus exemplars it retrieved. An unavailable judgment (no call, failed call) carries
/// zeroed results and the reason, so Overall 0 is read as a score only when <see cref="Enabled"/>.
/// </summary>
public sealed class SchematicReviewJudgment
{
    public SchematicReviewJudgment(
        double Overall,
        IReadOnlyDictionary<string, double> DimensionScores,
        IReadOnlyList<VisionIssue> Issues,
        IReadOnlyList<string> RetrievedExemplarIds,
        bool Available,
        string? Reason = null)
    {
        this.Overall = Overall;
        Dimensions = DimensionScores ?? throw new ArgumentNullException(nameof(DimensionScores));
        this.Issues = Issues ?? throw new ArgumentNullException(nameof(Issues));
        RetrievedExemplars = RetrievedExemplarIds ?? throw new ArgumentNullException(nameof(RetrievedExemplarIds));
        Enabled = Available;
        DisabledReason = Reason;
    }

    public double Overall { get; }
    public IReadOnlyDictionary<string, double> Dimensions { get; }
    public IReadOnlyList<VisionIssue> Issues { get; }
    public IReadOnlyList<string> RetrievedExemplars { get; }
    public bool Enabled { get; }
    public string? DisabledReason { get; }
}
