using TorlaVo.AI.Ir.Layout;

namespace TorlaVo.AI.Ir;

/// <summary>
/// The first ranking key on which two finalists differ: the key, both values as invariant text,
/// and the comparison sign (negative: the left candidate ranks first).
/// </summary>
internal sealed record SchematicRankingKeyDifference(SchematicRankingKey Key, string LeftValue, string RightValue, int Sign);

/// <summary>
/// What a finalist is ranked by, with the policy each number was measured under: the human-like
/// penalty, the structural (aggregate DQA) score in thousandths, paper area, visible occupied area
/// and wire length (IU). The evidence identifier names the measurement when one was recorded.
/// </summary>
internal sealed record SchematicFinalistRankingEvidence(
    string? EvidenceIdentifier,
    string OccurrencePolicy,
    string TaxonomyPolicy,
    string PaperAreaPolicy,
    string VisibleOccupiedAreaPolicy,
    string WireLengthPolicy,
    long HumanLikePenalty,
    int StructuralScoreUnits,
    long PaperAreaSquareIu,
    long OccupiedAreaSquareIu,
    long WireLengthIu)
{
    private const string IdentityPrefix = "schematic-finalist-ranking-sha256/v1:";

    /// <summary>The structural score in thousandths of a DQA point (the selector's aggregate DQA key).</summary>
    internal long AggregateDqaMilli => StructuralScoreUnits;

    internal string? SubjectIdentity => EvidenceIdentifier;
    internal string HumanLikeMetricIdentity => OccurrencePolicy;
    internal string AggregateDqaMetricIdentity => TaxonomyPolicy;
    internal string PaperAreaMetricIdentity => PaperAreaPolicy;
    internal string OccupiedAreaMetricIdentity => VisibleOccupiedAreaPolicy;
    internal string WireEconomyMetricIdentity => WireLengthPolicy;

    internal string StableIdentity => StableIdentityHash.Create(IdentityPrefix, writer =>
    {
        writer.Add(EvidenceIdentifier);
        writer.Add(OccurrencePolicy);
        writer.Add(TaxonomyPolicy);
        writer.Add(PaperAreaPolicy);
        writer.Add(VisibleOccupiedAreaPolicy);
        writer.Add(WireLengthPolicy);
        writer.Add(HumanLikePenalty);
        writer.Add(StructuralScoreUnits);
        writer.Add(PaperAreaSquareIu);
        writer.Add(OccupiedAreaSquareIu);
        writer.Add(WireLengthIu);
    });
}

/// <summary>
/// The weight of each term of the human-like penalty (page area and wire length in grid units,
/// bends, crossings, off-grid anchors, block spread, text collisions, backward flow edges and
/// orientation inconsistencies).
/// </summary>
internal sealed record HumanLikeSchematicPlanWeights(
    int PageArea,
    int WireLength,
    int Bends,
    int Crossings,
    int Grid,
    int BlockSpread,
    int TextCollisions,
    int BackwardFlow,
    int Orientation)
{
    /// <summary>
    /// The default weights: a crossing or a backward flow costs as much as eight grid units of
    /// wire, a bend two, an off-grid anchor or a text collision four.
    /// </summary>
    internal static HumanLikeSchematicPlanWeights Default { get; } = new(1, 1, 2, 8, 4, 1, 4, 8, 2);
}

/// <summary>A signal-flow edge the layout should draw left to right: source part to sink part.</summary>
internal sealed record HumanLikeSchematicFlowEdge(string SourceReference, string SinkReference);

/// <summary>
/// How finalists are ranked for human-likeness: the penalty weights and the signal-flow edges
/// (null arguments take the default weights and no edges).
/// </summary>
internal sealed class HumanLikeSchematicPlanProfile(
    HumanLikeSchematicPlanWeights? weights,
    IReadOnlyList<HumanLikeSchematicFlowEdge>? flowEdges)
{
    internal HumanLikeSchematicPlanWeights Weights { get; } = weights ?? HumanLikeSchematicPlanWeights.Default;

    internal IReadOnlyList<HumanLikeSchematicFlowEdge> FlowEdges { get; } = [.. flowEdges ?? []];

    /// <summary>The profile's identity: every weight, then each flow edge in order.</summary>
    internal string StableIdentity => StableIdentityHash.Create("human-like-schematic-plan-profile-sha256/v1:", writer =>
    {
        var w = Weights;
        foreach (var weight in new[] { w.PageArea, w.WireLength, w.Bends, w.Crossings, w.Grid, w.BlockSpread, w.TextCollisions, w.BackwardFlow, w.Orientation })
            writer.Add(weight);
        foreach (var edge in FlowEdges)
        {
            writer.Add(edge.SourceReference);
            writer.Add(edge.SinkReference);
        }
    });
}
