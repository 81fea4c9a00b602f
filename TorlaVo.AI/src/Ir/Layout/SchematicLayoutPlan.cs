/*
 * Groups eight lists of planned sheet elements that callers fill and read in place; every list
 * starts empty with its plan, and the get-only properties keep each list reference fixed while its
 * contents stay mutable.
 */
using System.Collections.Generic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Concrete sheet-space geometry for one schematic view.
/// </summary>
public sealed class SchematicLayoutPlan
{
    public List<PlacedSymbol>
        Symbols
    { get; } = new();

    public List<PlannedWire>
        Wires
    { get; } = new();

    public List<PlannedJunction>
        Junctions
    { get; } = new();

    public List<PlannedPowerSymbol>
        PowerSymbols
    { get; } = new();

    public List<PlannedBoundaryLabel>
        BoundaryLabels
    { get; } = new();

    public List<PlannedFlagAnchor>
        FlagAnchors
    { get; } = new();

    public List<PlannedLabel>
        Labels
    { get; } = new();

    public List<PlannedNoConnect>
        NoConnects
    { get; } = new();
}
