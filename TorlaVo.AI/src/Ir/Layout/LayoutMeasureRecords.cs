using System.Collections.Immutable;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// One region of a sheet measured against its annotation: member pin count, crossing budget,
/// block-local crossings, wires through text, connected-wire wraps, excess-corner penalty and the
/// wire length inside its bounds (IU).
/// </summary>
internal sealed record SheetRegionCounts(
    string RegionId,
    int PinCount,
    int CrossingBudget,
    int Crossings,
    int WiresThroughText,
    int Wraps,
    int ExcessCorners,
    long WireLengthIu);

/// <summary>One region of a compiled plan: the sheet counts the drafter revises against.</summary>
internal sealed record PlanRegionCounts(
    string RegionId,
    int PinCount,
    int CrossingBudget,
    int Crossings,
    int WiresThroughText,
    int Wraps,
    int ExcessCorners);

/// <summary>A compiled plan's per-region counts with the compile notes.</summary>
internal sealed record PlanRegionReport(ImmutableArray<PlanRegionCounts> Regions, ImmutableArray<string> Notes);

/// <summary>
/// The fan band between the anchor header's pin faces and the regions right of them, the wire
/// crossings inside it, or null and the reason when it could not be found.
/// </summary>
internal sealed record FanBandReport(Box2L? Band, int Crossings, string? Failure);

/// <summary>
/// A drawn route between two pins: its length, the Manhattan distance and the excess (mm), the
/// corners it takes and the fewest the pins' outward directions allow.
/// </summary>
internal sealed record RouteShape(double DrawnMm, double DirectMm, double ExcessMm, int Corners, int MinCorners);

/// <summary>
/// A region's feed of one boundary net from a connector pin (qualified "REF.PIN") to the region's
/// pin; no block pin and no shape when no drawn wire joins them.
/// </summary>
internal sealed record FeedRouteExcess(string RegionId, string Net, string HeaderPin, string BlockPin, RouteShape? Shape);

/// <summary>How one channel member shows its header-fed nets: "wired/N" (N corners) or "labelled" per net.</summary>
internal sealed record ChannelRealization(string RegionId, ImmutableArray<string> FeedTuples);

/// <summary>
/// A channel group's members and how many distinct feed arrangements they show; 1 means every
/// member shows its feeds alike.
/// </summary>
internal sealed record ChannelConsistencyReport(
    string Signature,
    ImmutableArray<ChannelRealization> Members,
    int UniqueArrangements);

/// <summary>A region over its crossing budget, with its movable parts and candidate-pose domain size.</summary>
internal sealed record CensusRow(
    string DesignId,
    string Variant,
    string RegionId,
    int Crossings,
    int CrossingBudget,
    int MovableParts,
    int DomainSize);

/// <summary>A histogram bucket of domain sizes.</summary>
internal sealed record CensusBucket(string Label, int Count);

/// <summary>Over-budget region count and the spread of their domain sizes.</summary>
internal sealed record CensusSummary(
    int OverBudgetRegions,
    int MaxDomainSize,
    double MedianDomainSize,
    int P90DomainSize,
    ImmutableArray<CensusBucket> Histogram);

/// <summary>One intent candidate of a census: its id and the intent it plans with.</summary>
public sealed record SchematicIntentVariantSeed(string CandidateId, ReconciledIntent Intent);

/// <summary>The distinct intent candidates prepared for a schematic census, authored first.</summary>
public sealed record SchematicIntentVariantCensus(IReadOnlyList<SchematicIntentVariantSeed> Seeds);

/// <summary>
/// The summed region counts of one layout variant, compared key by key: crossings over budget
/// first, then wires through text, wraps and excess corners; fewer is better.
/// </summary>
internal readonly record struct RegionScore(int OverBudgetCrossings, int WiresThroughText, int Wraps, int ExcessCorners)
{
    internal static int Compare(RegionScore left, RegionScore right)
    {
        var sign = left.OverBudgetCrossings.CompareTo(right.OverBudgetCrossings);
        if (sign == 0) sign = left.WiresThroughText.CompareTo(right.WiresThroughText);
        if (sign == 0) sign = left.Wraps.CompareTo(right.Wraps);
        return sign != 0 ? sign : left.ExcessCorners.CompareTo(right.ExcessCorners);
    }
}

/// <summary>
/// What is known of one layout variant of a design: its region score, fan-band crossings (null
/// when unmeasured), channel inconsistency, the reasons it cannot be ranked, the selector's
/// ranking inputs, the human-like penalty's components and the annotated DQA score.
/// </summary>
internal sealed record VariantEvidence(
    string DesignId,
    string Variant,
    RegionScore RegionTotal,
    int? FanBandCrossings,
    int ChannelInconsistency,
    ImmutableArray<string> Unrankable,
    SchematicFinalistRankingEvidence Ranking,
    IReadOnlyDictionary<string, long> Components,
    double AnnotatedOverall)
{
    internal long HumanLikePenalty => Ranking.HumanLikePenalty;

    internal long AggregateDqaMilli => Ranking.AggregateDqaMilli;

    internal SchematicFinalistRankingEvidence ToRanking() => Ranking;
}

/// <summary>A designer's recorded preference of one variant over another ("*" design: any design).</summary>
internal sealed record PreferenceEvidence(string DesignId, string Preferred, string Other, string Source);

/// <summary>
/// Two variants of a design: which one the diagnostics, the recorded preference and the selector
/// prefer, the key that decided the selector, and whether a preference disagrees with it.
/// </summary>
internal sealed record DisagreementRow(
    string DesignId,
    string VariantX,
    string VariantY,
    string? DiagnosticsPrefers,
    string? PreferencePrefers,
    string? PreferenceSource,
    string Selector,
    SchematicRankingKeyDifference? DecidingKey,
    bool Disagrees);
