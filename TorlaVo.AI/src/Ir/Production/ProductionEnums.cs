/*
 * Vocabulary for checking production exports against fixtures: issue codes and outcomes for
 * assembly exports (BOM and pick-and-place), detached fabrication documentation and drill
 * programs. Each check and evaluation has a Matched, Mismatch or Indeterminate outcome.
 * Single-member enums fix the dimension policy, documentation normalization, drill file policy and
 * numeric format.
 */
namespace TorlaVo.AI.Ir.Production;

internal enum AssemblyExportFixtureBuildIssueCode
{
    SourceArtifactBindingMismatch,
    SourceBoardInvalidOrNonCanonical,
    ComponentIdentityCensusInvalid,
    ExportPolicyInvalid,
    EvidenceConstructionFailed,
}

/// <summary>
/// Check and evaluation outcome enums list the same three members in the same order, so their
/// values line up (Matched 0, Mismatch 1, Indeterminate 2), but they are distinct types.
/// </summary>
internal enum AssemblyExportFixtureCheckOutcome
{
    Matched,
    Mismatch,
    Indeterminate,
}

internal enum AssemblyExportFixtureEvaluationIssueCode
{
    SourceArtifactBindingMismatch,
    SourceBoardInvalidOrNonCanonical,
    ExportPolicyInvalid,
    ExportPolicyBindingMismatch,
    ComponentIdentityCensusInvalid,
    BundleBindingMismatch,
    EvidenceConstructionFailed,
    BundleFileClosureMismatch,
    ExactBytesHashMismatch,
    OutputInvalidOrNonCanonical,
    BomCanonicalBytesMismatch,
    BomComponentCensusMismatch,
    BomRowMismatch,
    PickAndPlaceCanonicalBytesMismatch,
    PickAndPlaceComponentCensusMismatch,
    PickAndPlaceRowMismatch,
    PickAndPlacePoseMismatch,
}

internal enum AssemblyExportFixtureEvaluationOutcome
{
    Matched,
    Mismatch,
    Indeterminate,
}

/// <summary>
/// These four codes reuse names from the build and evaluation enums with different values, for
/// example ExportPolicyInvalid is 2 here and 3 in the build codes, so codes must be mapped by name,
/// not by casting.
/// </summary>
internal enum AssemblyExportFixtureSourceIssueCode
{
    SourceBoardInvalidOrNonCanonical,
    ComponentIdentityCensusInvalid,
    ExportPolicyInvalid,
    EvidenceConstructionFailed,
}

internal enum DetachedFabricationDocumentationCheckOutcome
{
    Matched,
    Mismatch,
    Indeterminate,
}

/// <summary>
/// Only one policy exists, so it is also the default value.
/// </summary>
internal enum DetachedFabricationDocumentationDimensionInclusionPolicy
{
    AllBoardLevelDimensions,
}

internal enum DetachedFabricationDocumentationEvaluationOutcome
{
    Matched,
    Mismatch,
    Indeterminate,
}

internal enum DetachedFabricationDocumentationIssueCode
{
    ProfileUnsupported,
    SourceBoardInvalidOrNonCanonical,
    SourceObservationNotQualified,
    SourceDocumentNotRenderable,
    FileCensusNotExact,
    DocumentRoleSetMismatch,
    RequiredPayloadMissing,
    SvgInvalidOrNonCanonical,
    SourceNoteCensusMismatch,
    SourceMetadataCensusMismatch,
    SourceDimensionCensusMismatch,
    DisplayedNoteOrMetadataContentMismatch,
    DimensionGeometryOrDisplayMismatch,
    CanonicalPayloadMismatch,
    DocumentSourceCrossOutputMismatch,
}

internal enum DetachedFabricationDocumentationNormalization
{
    PathOnlyPanelizedNewstroke,
}

internal enum DetachedFabricationDrillFilePolicy
{
    StrictNamedRoles,
}

/// <summary>
/// As the single member, MetricMillimetersThreeDecimals is what
/// default(DetachedFabricationDrillNumericFormat) yields.
/// </summary>
internal enum DetachedFabricationDrillNumericFormat
{
    MetricMillimetersThreeDecimals,
}

internal enum DetachedFabricationDrillProgramCheckOutcome
{
    Matched,
    Mismatch,
    Indeterminate,
}

internal enum DetachedFabricationDrillProgramEvaluationOutcome
{
    Matched,
    Mismatch,
    Indeterminate,
}

internal enum DetachedFabricationDrillProgramIssueCode
{
    ProfileUnsupported,
    SourceBoardInvalidOrNonCanonical,
    SourceOriginUnavailable,
    PhysicalStackupNotQualified,
    DrillProgramNotQualified,
    FileCensusNotExact,
    ProgramFileSetMismatch,
    RequiredPayloadMissing,
    ExcellonInvalidOrNonCanonical,
    ToolCensusMismatch,
    HitOrSlotGeometryMismatch,
    PlatingProcessOrLayerSpanMismatch,
    CoordinateOriginMismatch,
    DrillMapInvalidOrNonCanonical,
    DrillMapCensusMismatch,
    MachineMapCrossOutputMismatch,
}
