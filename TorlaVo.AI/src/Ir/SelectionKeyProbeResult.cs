using System.Collections.Immutable;

namespace TorlaVo.AI.Ir;

/// <summary>
/// One variant's measurement under the production selection key: its hard gate failures (never
/// folded into a number), the occurrence readability verdict, the ranking evidence and human-like
/// metric the ordering reads, and the sheet's overall DQA score.
/// </summary>
internal sealed record SelectionKeyProbeResult(
    string Variant,
    ImmutableArray<string> GateFailures,
    SchematicProductionOccurrenceReadabilityStatus OccurrenceStatus,
    SchematicFinalistRankingEvidence Evidence,
    SchematicProductionHumanLikeMetricResult HumanLike,
    double DqaOverall);
