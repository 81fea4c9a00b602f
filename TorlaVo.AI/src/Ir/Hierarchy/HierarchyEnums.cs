/*
 * Enums for hierarchical sheet generation: block layout outcomes, net kinds, and text finalization
 * modes.
 */
namespace TorlaVo.AI.Ir.Hierarchy;

internal enum BlockLayoutOutcome
{
    Placed,
    NoStrategy,
    FrameOverflow,
}

public enum NetKind
{
    Power,
    CrossSheet,
    Local,
}

internal enum SchematicHierarchyTextFinalizationMode
{
    PreparedClean,
    BoundedRepair,
}
