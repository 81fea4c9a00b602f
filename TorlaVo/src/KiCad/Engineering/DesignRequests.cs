/*
 * Declares enums for design kinds, operation kinds, checklist issue geometry and span roles, and
 * component mapping statuses; no member has an explicit value, so reordering members renumbers
 * them.
 */
namespace TorlaVo.KiCad.Engineering;

public enum DesignKind
{
    Board,
    Schematic,
}

public enum DesignOperationKind
{
    MoveFootprint,
    SchematicField,
    EditBatch,
    AddComponent,
    UpdateComponentRevision,
    SchematicPinType,
}

public enum ChecklistIssueGeometryRole
{
    Item,
    Drill,
    Overlap,
    Pin,
    Context,
}

public enum ChecklistIssueSpanRole
{
    Gap,
    Relation,
    Width,
}

public enum LocalComponentUsageMappingStatus
{
    Exact,
    Modified,
    Unverified,
    Ambiguous,
    Unmapped,
}
