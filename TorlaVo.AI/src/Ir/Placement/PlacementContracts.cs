/*
 * Placement vocabulary: how and on which side a part attaches, the kinds and statuses of placement
 * obligations, and where a relation came from. An arrange transport exchanges request and reply as
 * JSON strings. Several internal enums give the outcome of each support-cluster placement step,
 * where Indeterminate is always a separate state from success, and issue codes for assembling
 * inputs and reading placement artifacts.
 */
namespace TorlaVo.AI.Ir.Placement;

public enum AttachKind
{
    Moving,
    Adjacent,
    SameBlock,
}

public enum AttachSide
{
    Auto,
    Left,
    Right,
    Above,
    Below,
}

public interface IArrangeTransport
{
    /// <summary>
    /// The transport carries plain JSON text both ways, so building the request and parsing the
    /// reply stay with the caller.
    /// </summary>
    Task<string> ArrangeAsync(string requestJson, CancellationToken cancellationToken);
}

/// <summary>
/// Other sits in the middle of the list, so its position sets the values after it: Decoupling is 9,
/// and inserting or reordering members shifts every later value.
/// </summary>
public enum ObligationClass
{
    CrystalToIc,
    LoadCapToCrystal,
    DecouplingToSupplyPin,
    LimiterToIcPin,
    LedToLimiter,
    PullToIcPin,
    PullToTransistorPin,
    SeriesToIcPin,
    Other,
    Decoupling,
    Bulk,
    ResistorToWatchedPin,
    DividerResistor,
    PullupDownToWatchedPin,
    MultiPinConsumer,
}

public enum ObligationStatus
{
    Held,
    Missed,
    Kept,
    Unplaced,
    NotAttempted,
}

internal enum QualifiedSupportClusterInputAssemblyIssueCode
{
    SourceBoardArtifactInvalid,
    SourceBoardBytesHashMismatch,
    SourceBoardBytesInvalid,
    SourceBoardRecoveryRequired,
    MaterializationManifestInvalid,
    MaterializationValidationInvalid,
    SupportRelationshipClosureInvalid,
}

internal enum QualifiedSupportClusterInputAssemblyOutcome
{
    Ready,
    Indeterminate,
}

public enum RelationSource
{
    Asserted,
    Arranged,
    Proposed,
    Deterministic,
}

internal enum SupportClusterDqaPrecedenceOutcome
{
    NotApplicable,
    Matched,
    Adverse,
    Indeterminate,
}

internal enum SupportClusterPlacementAdmissionOutcome
{
    Admitted,
    Indeterminate,
}

internal enum SupportClusterPlacementApplicationOutcome
{
    Applied,
    Indeterminate,
}

internal enum SupportClusterPlacementArtifactReadIssueCode
{
    ArtifactReferenceInvalid,
    ArtifactReferenceBindingMismatch,
    ExactBytesHashMismatch,
    DocumentInvalidOrNonCanonical,
    BodySealMismatch,
    UnsupportedSchema,
    SourceRevisionMismatch,
    EvaluatedRevisionMismatch,
    BoardPlanMismatch,
    PlanBindingMismatch,
    AffectedPartCensusMismatch,
    DependencyBindingMismatch,
    EvidencePlanBindingMismatch,
    EvidenceBoardBindingMismatch,
}

internal enum SupportClusterPlacementPlanIssuanceOutcome
{
    Issued,
    NoLegalPose,
    Indeterminate,
}

internal enum SupportClusterPlacementPublicationOutcome
{
    Qualified,
    Indeterminate,
}

internal enum SupportClusterPlacementReadBackOutcome
{
    Matched,
    Mismatch,
    Indeterminate,
}

internal enum SupportClusterPlacementRevisionBuildOutcome
{
    Built,
    Indeterminate,
}

internal enum SupportClusterPlacementSearchOutcome
{
    Selected,
    NoLegalPose,
    Indeterminate,
}

internal enum SupportClusterPlacementSequencePrepareOutcome
{
    Prepared,
    Complete,
    NoLegalPose,
    Indeterminate,
}
