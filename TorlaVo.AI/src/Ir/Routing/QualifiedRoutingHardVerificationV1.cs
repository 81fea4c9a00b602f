/*
 * Defines twelve fixed identifiers for hard verification checks on routed candidates, the order in
 * which those checks are mandatory, and the measurement codes each check must report when it
 * passes. The ordered list is handed out as a copy. The ordinal lookup gives a check's position in
 * that list, so callers can order or index results by it. The measurement lookup maps each
 * identifier to its own fresh array of codes and throws for any other string.
 */
namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// Frozen check versions, identifiers, and required payload codes for admitted hard results.
/// </summary>
internal static class QualifiedRoutingHardVerificationV1
{
    internal const string CheckVersion = "v1";
    /// <summary>
    /// Both lookups below compare these strings ordinally, so any change of spelling or case
    /// changes which inputs match each check.
    /// </summary>
    internal const string CandidateLineageCheck = "candidate-lineage";
    internal const string SourceFrontierCheck = "source-frontier";
    internal const string CandidateMaterializationCheck = "candidate-materialization";
    internal const string ReadBackCheck = "read-back";
    internal const string TrackWidthCheck = "track-width";
    internal const string RoutingLayerNetCheck = "routing-layer-net";
    internal const string BoardEdgeEnvelopeCheck = "board-edge-envelope";
    internal const string ForeignCopperClearanceCheck = "foreign-copper-clearance";
    internal const string AbsoluteConnectivityCheck = "absolute-connectivity";
    internal const string ViaForeignCopperCensusCheck = "via-foreign-copper-census";
    internal const string RouteLengthLimitCheck = "route-length-limit";
    internal const string MutationIsolationCheck = "mutation-isolation";

    /// <summary>
    /// The order of this array is the mandatory check order. MandatoryCheckOrdinal returns
    /// positions in it and MandatoryCheckIds exposes it in this sequence, so reordering the entries
    /// changes every ordinal. Each constant appears once, so no two checks share an ordinal.
    /// </summary>
    private static readonly string[] s_mandatoryCheckIds = new[]
    {
        CandidateLineageCheck,
        SourceFrontierCheck,
        CandidateMaterializationCheck,
        ReadBackCheck,
        TrackWidthCheck,
        RoutingLayerNetCheck,
        BoardEdgeEnvelopeCheck,
        ForeignCopperClearanceCheck,
        AbsoluteConnectivityCheck,
        ViaForeignCopperCensusCheck,
        RouteLengthLimitCheck,
        MutationIsolationCheck
    };

    /// <summary>
    /// ToArray copies the backing array before wrapping it, so a caller that casts the result back
    /// to an array cannot write into s_mandatoryCheckIds. Each read allocates a new copy.
    /// </summary>
    internal static IReadOnlyList<string> MandatoryCheckIds => Array.AsReadOnly(s_mandatoryCheckIds.ToArray());

    internal static int MandatoryCheckOrdinal(string checkId)
    {
        // Matching is ordinal and case-sensitive, and an id not in the list yields -1. For
        // example, "read-back" gives 3, while "Read-Back" or null gives -1.
        return Array.FindIndex(s_mandatoryCheckIds, value => string.Equals(value, checkId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Each arm builds a new array on every call, so callers never share a list. Several codes
    /// recur across checks: CandidateSegmentCount appears in lineage and materialization,
    /// MaterializedTrackCount and MaterializedBoardHash in materialization and read-back,
    /// SourceTrackCount in source frontier and mutation isolation, RequiredEndpointCount in source
    /// frontier and connectivity, and ForeignCopperItemCount in clearance and census. A null id
    /// matches no constant and falls to the discard arm, which throws.
    /// </summary>
    internal static IReadOnlyList<QualifiedRoutingHardMeasurementCode> RequiredPassMeasurementCodes(string checkId) => checkId switch
    {
        CandidateLineageCheck => new[]
        {
            QualifiedRoutingHardMeasurementCode.ExpectedProblemHash,
            QualifiedRoutingHardMeasurementCode.ObservedProblemHash,
            QualifiedRoutingHardMeasurementCode.ExpectedSourcePcbHash,
            QualifiedRoutingHardMeasurementCode.ObservedSourcePcbHash,
            QualifiedRoutingHardMeasurementCode.ExpectedGenerationCandidateSetHash,
            QualifiedRoutingHardMeasurementCode.ObservedGenerationCandidateSetHash,
            QualifiedRoutingHardMeasurementCode.ExpectedCandidateContentHash,
            QualifiedRoutingHardMeasurementCode.ObservedCandidateContentHash,
            QualifiedRoutingHardMeasurementCode.CandidateSegmentCount
        },
        SourceFrontierCheck => new[]
        {
            QualifiedRoutingHardMeasurementCode.SourceTrackCount,
            QualifiedRoutingHardMeasurementCode.SourceViaCount,
            QualifiedRoutingHardMeasurementCode.SourceForeignCopperItemCount,
            QualifiedRoutingHardMeasurementCode.RequiredEndpointCount
        },
        CandidateMaterializationCheck => new[]
        {
            QualifiedRoutingHardMeasurementCode.CandidateSegmentCount,
            QualifiedRoutingHardMeasurementCode.MaterializedTrackCount,
            QualifiedRoutingHardMeasurementCode.MaterializedBoardHash
        },
        ReadBackCheck => new[]
        {
            QualifiedRoutingHardMeasurementCode.MaterializedTrackCount,
            QualifiedRoutingHardMeasurementCode.ReadBackTrackCount,
            QualifiedRoutingHardMeasurementCode.MaterializedBoardHash,
            QualifiedRoutingHardMeasurementCode.ReadBackBoardHash
        },
        TrackWidthCheck => new[]
        {
            QualifiedRoutingHardMeasurementCode.ExpectedTrackWidthNm,
            QualifiedRoutingHardMeasurementCode.ObservedTrackWidthNm
        },
        RoutingLayerNetCheck => new[]
        {
            QualifiedRoutingHardMeasurementCode.ExpectedNetCode,
            QualifiedRoutingHardMeasurementCode.ObservedNetCode,
            QualifiedRoutingHardMeasurementCode.ExpectedLayerKey,
            QualifiedRoutingHardMeasurementCode.ObservedLayerKey
        },
        BoardEdgeEnvelopeCheck => new[]
        {
            QualifiedRoutingHardMeasurementCode.LegalCenterlineMinXNm,
            QualifiedRoutingHardMeasurementCode.LegalCenterlineMinYNm,
            QualifiedRoutingHardMeasurementCode.LegalCenterlineMaxXNm,
            QualifiedRoutingHardMeasurementCode.LegalCenterlineMaxYNm,
            QualifiedRoutingHardMeasurementCode.RequiredBoardEdgeClearanceNm,
            QualifiedRoutingHardMeasurementCode.ObservedBoardEdgeClearanceNm
        },
        ForeignCopperClearanceCheck => new[]
        {
            QualifiedRoutingHardMeasurementCode.RequiredForeignCopperClearanceNm,
            QualifiedRoutingHardMeasurementCode.ForeignCopperItemCount
        },
        AbsoluteConnectivityCheck => new[]
        {
            QualifiedRoutingHardMeasurementCode.RequiredEndpointCount,
            QualifiedRoutingHardMeasurementCode.ObservedEndpointContactCount,
            QualifiedRoutingHardMeasurementCode.ExpectedConnectivityClusterCount,
            QualifiedRoutingHardMeasurementCode.ObservedConnectivityClusterCount
        },
        ViaForeignCopperCensusCheck => new[]
        {
            QualifiedRoutingHardMeasurementCode.ViaCount,
            QualifiedRoutingHardMeasurementCode.ForeignCopperItemCount
        },
        RouteLengthLimitCheck => new[] { QualifiedRoutingHardMeasurementCode.RouteLengthNm },
        MutationIsolationCheck => new[]
        {
            QualifiedRoutingHardMeasurementCode.SourceBoardBeforeHash,
            QualifiedRoutingHardMeasurementCode.SourceBoardAfterHash,
            QualifiedRoutingHardMeasurementCode.SourceTrackCount,
            QualifiedRoutingHardMeasurementCode.RestoredSourceTrackCount
        },
        _ => throw new ArgumentOutOfRangeException(nameof(checkId), checkId, "Unknown mandatory hard check.")
    };
}
