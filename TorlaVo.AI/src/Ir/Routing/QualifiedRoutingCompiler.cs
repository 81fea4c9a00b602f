/*
 * Declares the result vocabulary for qualified routing compilation: a three-way outcome, the
 * disposition an issue may carry, and the full set of issue codes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using TorlaVo.AI.Services;

namespace TorlaVo.AI.Ir.Routing;

internal enum QualifiedRoutingCompilationOutcome
{
    Compiled,
    Indeterminate,
    Unsatisfiable
}

/// <summary>
/// Only the two non-success outcomes appear here, so an issue can mark a compile indeterminate or
/// unsatisfiable but has no value meaning compiled.
/// </summary>
internal enum QualifiedRoutingCompilationIssueDisposition
{
    Indeterminate,
    Unsatisfiable
}

internal enum QualifiedRoutingCompilationIssueCode
{
    /// <summary>
    /// The codes run in groups: source root and revision; routing intent and scope; input closure;
    /// materialization census and identity; materialized footprints, pads and nets; board, project
    /// and rule bytes; logical and materialized nets; net classes; layers; outline; stackup; and
    /// source copper.
    /// </summary>
    SourceRootInvalid,
    SourceRevisionHashMismatch,
    SourceRootUnsupported,
    ConstraintSetUnsupported,
    RoutingIntentMissing,
    RoutingIntentAmbiguous,
    ExistingApprovedRoutingPlan,
    NetScopeEmpty,
    LayerScopeUnsupported,
    ViaBudgetUnsupported,
    RoutingObligationUnsupported,
    InputRoleClosureInvalid,
    InputContentClosureInvalid,
    InputContentHashMismatch,
    InputNotAuthoritative,
    PhysicalInputBindingMismatch,
    MaterializationManifestInvalid,
    MaterializationPartCensusMismatch,
    MaterializationPinCensusMismatch,
    MaterializationNetCensusMismatch,
    MaterializationObjectIdentityMissing,
    MaterializationObjectIdentityDuplicate,
    MaterializedFootprintMissing,
    MaterializedFootprintAmbiguous,
    MaterializedFootprintIdentityMismatch,
    MaterializedReferenceMismatch,
    MaterializedFootprintLibraryMismatch,
    MaterializedFootprintHashMismatch,
    MaterializedPinOwnerMismatch,
    MaterializedPadKeyMismatch,
    MaterializedPadSetMismatch,
    MaterializedPinNetMismatch,
    MaterializedPadNetMismatch,
    MaterializedConnectedPadUnmapped,
    SourceBoardBytesInvalid,
    SourceBoardRecoveryRequired,
    SourceBoardShapeUnsupported,
    ProjectBytesInvalid,
    ProjectShapeUnsupported,
    ProjectNetSettingsAmbiguous,
    DesignRulesBytesInvalid,
    CustomRulesUnsupported,
    LogicalNetMissing,
    LogicalNetNameAmbiguous,
    LogicalNetNotRoutable,
    MaterializedNetMissing,
    MaterializedNetMismatch,
    MaterializationNonBijective,
    MaterializedNetNotRoutable,
    ExistingAffectedCopperUnsupported,
    NetClassConstraintMissing,
    NetClassConstraintAmbiguous,
    NetClassConstraintUnsupported,
    NetClassNameInvalid,
    NetClassDefinitionMissing,
    NetClassStoresDiverge,
    NetClassAdditionalMembershipUnsupported,
    NetClassRuleIncomplete,
    NetClassRuleInvalid,
    LayerNameUnknown,
    LayerNotCopper,
    LayerNotDeclared,
    LayerDisabled,
    LayerDeclarationAmbiguous,
    LayerStackupMismatch,
    OutlineBytesInvalid,
    OutlineGeometryUnsupported,
    OutlineMaterializationMismatch,
    StackupBytesInvalid,
    StackupShapeUnsupported,
    StackupMaterializationMismatch,
    EdgeClearanceMissing,
    MaterializedNetClosureUnsupported,
    MaterializedNetClassClosureInvalid,
    LocalClearanceOverrideUnsupported,
    SourceCopperUnsupported,
    SourceKeepoutUnsupported,
    SourceUnknownSemantics,
    SourceIdentityUnsupported,
    /// <summary>
    /// RoutingEnvelopeEmpty is the last member. Appending new codes after it keeps every existing
    /// member's underlying value, while inserting a code earlier shifts them.
    /// </summary>
    RoutingEnvelopeEmpty
}
