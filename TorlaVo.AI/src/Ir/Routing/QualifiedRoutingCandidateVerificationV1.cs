/*
 * Declares the disposition, issue and measurement vocabularies for hard verification of one
 * qualified routing candidate. A disposition is pass, fail or indeterminate, while issues and
 * measurements name what was found and measured.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;

namespace TorlaVo.AI.Ir.Routing;

internal enum QualifiedRoutingHardDisposition
{
    Pass,
    Fail,
    Indeterminate
}

internal enum QualifiedRoutingHardIssueCode
{
    /// <summary>
    /// NotEvaluated is the first member, so it is the default (zero) value of the enum.
    /// </summary>
    NotEvaluated,
    CandidateLineageMismatch,
    SourceFrontierMismatch,
    SourceDeterminismUnavailable,
    NumericDomainUnsafe,
    TrackIdCollision,
    MaterializationFailed,
    ReadBackMismatch,
    TrackWidthMismatch,
    RoutingTupleMismatch,
    BoardEdgeViolation,
    ForeignCopperPresent,
    ConnectivityOpen,
    EndpointContactMissing,
    UnexpectedCopper,
    RouteLengthExceeded,
    MutationIsolationFailed,
    VerifierFailure
}

internal enum QualifiedRoutingHardMeasurementCode
{
    /// <summary>
    /// Hash and count measurements mostly come in expected/observed or required/observed pairs, so
    /// a mismatch can be reported with both sides together.
    /// </summary>
    ExpectedProblemHash,
    ObservedProblemHash,
    ExpectedSourcePcbHash,
    ObservedSourcePcbHash,
    ExpectedGenerationCandidateSetHash,
    ObservedGenerationCandidateSetHash,
    ExpectedCandidateContentHash,
    ObservedCandidateContentHash,
    SourceBoardBeforeHash,
    SourceBoardAfterHash,
    MaterializedBoardHash,
    ReadBackBoardHash,
    CandidateSegmentCount,
    SourceTrackCount,
    SourceViaCount,
    SourceForeignCopperItemCount,
    MaterializedTrackCount,
    ReadBackTrackCount,
    /// <summary>
    /// The four LegalCenterline codes together give the minimum and maximum X and Y of a rectangle.
    /// </summary>
    LegalCenterlineMinXNm,
    LegalCenterlineMinYNm,
    LegalCenterlineMaxXNm,
    LegalCenterlineMaxYNm,
    ExpectedTrackWidthNm,
    ObservedTrackWidthNm,
    ExpectedNetCode,
    ObservedNetCode,
    ExpectedLayerKey,
    ObservedLayerKey,
    RequiredBoardEdgeClearanceNm,
    ObservedBoardEdgeClearanceNm,
    RequiredForeignCopperClearanceNm,
    ObservedForeignCopperClearanceNm,
    RequiredEndpointCount,
    ObservedEndpointContactCount,
    ExpectedConnectivityClusterCount,
    ObservedConnectivityClusterCount,
    ViaCount,
    ForeignCopperItemCount,
    RouteLengthNm,
    MaximumRouteLengthNm,
    RestoredSourceTrackCount
}
