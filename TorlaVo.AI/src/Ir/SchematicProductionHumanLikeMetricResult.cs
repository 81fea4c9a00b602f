namespace TorlaVo.AI.Ir;

/// <summary>
/// The final-state sums over every occurrence sheet: paper area and visible occupied area
/// (square IU), Manhattan wire length (IU), wire bends, proper wire crossings and off-grid anchors.
/// </summary>
internal sealed record SchematicFinalStateAccumulation(
    long PaperAreaSquareIu,
    long OccupiedAreaSquareIu,
    long WireLengthIu,
    long BendCount,
    long CrossingCount,
    long OffGridAnchorCount);

/// <summary>
/// The human-like metric of one final schematic: the weighted penalty, the three area and wire
/// ranking quantities, and each quantized term the penalty was summed from (page area and wire in
/// grid units, bends, crossings, off-grid anchors, block spread, text, backward flow, orientation
/// inconsistencies, and the labelled wireable feeds charged with their total charge).
/// </summary>
internal sealed record SchematicProductionHumanLikeMetricResult(
    long HumanLikePenalty,
    long PaperAreaSquareIu,
    long OccupiedAreaSquareIu,
    long WireLengthIu,
    long PageAreaGridUnits,
    long WireGridUnits,
    long BendCount,
    long CrossingCount,
    long OffGridAnchorCount,
    long BlockSpreadGridUnits,
    long TextGridUnits,
    long BackwardFlowCount,
    long OrientationInconsistencyCount,
    int LabelledFeedCount,
    long LabelledFeedCharge);
