/*
 * Vocabulary for a qualified board materialization manifest: issue codes for reading one back, the
 * fixed schema and producer identifiers of version 1, and issue codes for validating its part, pin
 * and net census, object identities, footprints, pads and nets.
 */
namespace TorlaVo.AI.Ir.Materialization;

internal enum QualifiedBoardMaterializationReadIssueCode
{
    ArtifactReferenceInvalid,
    ArtifactReferenceBindingMismatch,
    ExactBytesHashMismatch,
    DocumentInvalidOrNonCanonical,
    BodySealMismatch,
    UnsupportedSchema,
    SourceRevisionMismatch,
    SourceBoardMismatch,
    BoardPlanMismatch,
    PackageMismatch,
    LogicalGraphMismatch,
    DependencyBindingMismatch,
}

/// <summary>
/// The schema version is the integer 1 and the producer version is the string v1, so the two
/// versions differ in type and are not interchangeable.
/// </summary>
internal static class QualifiedBoardMaterializationV1
{
    internal const string SchemaId = "torlavo.ai.qualified-board-materialization";
    internal const int SchemaVersion = 1;
    internal const string ProducerId = "torlavo.board-materialization-manifest";
    internal const string ProducerVersion = "v1";
}

internal enum QualifiedBoardMaterializationValidationIssueCode
{
    PartCensusMismatch,
    PinCensusMismatch,
    NetCensusMismatch,
    ObjectIdentityMissing,
    ObjectIdentityDuplicate,
    FootprintMissing,
    FootprintAmbiguous,
    FootprintIdentityMismatch,
    ReferenceMismatch,
    FootprintLibraryMismatch,
    FootprintHashMismatch,
    PinOwnerMismatch,
    PadKeyMismatch,
    PadSetMismatch,
    PinNetMismatch,
    PadNetMismatch,
    NetMissing,
    NetMismatch,
    ConnectedPadUnmapped,
}
