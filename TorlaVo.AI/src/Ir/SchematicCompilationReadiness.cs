/*
 * Issue codes for checking that inputs to production schematic compilation are ready, plus the
 * runtime authority a compilation runs under.
 */
namespace TorlaVo.AI.Ir;

internal enum SchematicProductionInputIssueCode
{
    ContextNotExplicitlyBound,
    DesignSnapshotMismatch,
    AssetResolutionIncomplete,
    AssetPayloadRosterMismatch,
    AssetPayloadHashMismatch,
    DeterminismInvalid,
    PlanningInputsInvalid,
}

internal enum SchematicCompilerRuntimeAuthority
{
    ProductionCompatibility,
    DeterministicTest,
}
