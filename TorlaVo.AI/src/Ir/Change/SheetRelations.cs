using TorlaVo.AI.Ir.Placement;

namespace TorlaVo.AI.Ir.Change;

/// <summary>
/// The arrangement the engine earned for a batch on one sheet: the candidate circuit view, the
/// validated relation graph, and the arranged relations it was built from.
/// </summary>
public sealed record SheetRelations(CircuitView View, PlacementRelationGraph Graph, PlacementRelations Arranged);
