/*
 * Contracts for applying edit batches to schematics: a composer builds a patch from a snapshot,
 * batch and scope, and a whole-sheet arranger lays out a scratch schematic against sheet
 * relations. Enums set relation, shared-sheet and text-repair policy and give the reasons a change
 * could not be made.
 */
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

public interface IChangeComposer
{
    Task<ChangePatch> ComposeAsync(ChangeSnapshot snapshot, ChangeBatch batch, ChangeScope scope, CancellationToken cancellationToken);
}

public interface IWholeSheetArranger
{
    Task ArrangeAsync(Schematic scratch, ChangeBatch batch, SheetRelations relations, CancellationToken cancellationToken);

    bool RealizesRelations { get; }
}

public enum RelationMode
{
    Propose,
    Assert,
    Withdraw,
}

public enum SharedSheetEdits
{
    Refuse,
    AllowIdenticalInAllOccurrences,
}

public enum TextRepairScope
{
    ChangedOnly,
    Neighbourhood,
}

public enum UnableReason
{
    InvalidBatch,
    Stale,
    ScopeViolation,
    PreservationViolation,
    NoSpace,
    PlacementIntentNotMet,
    ConstraintConflict,
    NoRoomOnPage,
    SharedSheetFile,
    UnresolvedGeometry,
    RelationRejected,
    Cancelled,
    Unsupported,
    ElectricalDelta,
    FindingRegression,
    FindingOnChangedItem,
    // The names the engine reports under, for the same reasons.
    OutOfScope = ScopeViolation,
    CollateralChange = PreservationViolation,
    ConnectivityMismatch = ElectricalDelta,
    SpecificationRefused = FindingRegression,
    ElectricalRefused = FindingOnChangedItem,
    GeometryOutOfBounds = NoRoomOnPage,
}
