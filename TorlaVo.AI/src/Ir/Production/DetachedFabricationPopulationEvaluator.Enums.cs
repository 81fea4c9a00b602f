/*
 * Declares the closed value sets for detached fabrication population evaluation, file-census
 * evaluation, fabrication-documentation SVG reads and Excellon drill-hit shapes. The file holds
 * only enums, so each type's members are its whole vocabulary.
 */
using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Production;

internal enum DetachedFabricationPopulationEvaluationOutcome
{
    Matched,
    Mismatch,
    Indeterminate
}

internal enum DetachedFabricationPopulationIssueCode
{
    ProfileUnsupported,
    SourceFixtureRefused,
    SourceProjectionFailed,
    FileCensusNotExact,
    RequiredPayloadMissing,
    BomMismatch,
    PickAndPlaceMismatch,
    GerberPlacementInvalidOrNonCanonical,
    GerberPlacementPopulationMismatch,
    GerberPlacementFieldMismatch,
    GerberPlacementPoseMismatch,
    AssemblyDrawingInvalidOrNonCanonical,
    AssemblyDrawingReferenceMismatch,
    AssemblyDrawingDnpMismatch,
    CrossOutputMismatch
}

/// <summary>
/// Has the same three members in the same order as the evaluation outcome but is a separate type.
/// An integer cast between the two lines up only while both keep that order.
/// </summary>
internal enum DetachedFabricationPopulationCheckOutcome
{
    Matched,
    Mismatch,
    Indeterminate
}

internal enum FabricationDocumentationSvgReadIssueCode
{
    InvalidEnvelope,
    UnsafeOrMalformedXml,
    UnsupportedSchema,
    InvalidStructure,
    InvalidContentSeal,
    InvalidPathCensusOrOwnership
}

internal enum ExcellonDrillHitShape
{
    Circle,
    Oblong
}

internal enum DetachedFabricationFileCensusEvaluationIssueCode
{
    DirectoryUnavailable,
    UnsafePath,
    CensusMissing,
    CensusInvalidOrNonCanonical,
    UnsupportedSchema,
    BodySealMismatch,
    FileSetSealMismatch,
    FileClosureMismatch,
    FileMediaTypeMismatch,
    FileContentMismatch
}
