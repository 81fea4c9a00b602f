/*
 * Renders one measured obligation as a ledger line giving the relation's class, member, owner,
 * owner pins and status, plus the terminal-pair distances and the class's locality bound when any
 * were measured.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>One obligation measured on the sheet, with the distance of every terminal pair.</summary>
public sealed record ObligationOutcome(Obligation Obligation, ObligationStatus Status, ImmutableArray<long> Distances)
{
    public string LedgerLine
    {
        get
        {
            var edge = Obligation.Edge.Edge;
            // Invariant culture keeps the ledger text the same on every machine locale.
            var line = string.Create(CultureInfo.InvariantCulture,
                $"PLACEMENT-INTENT: {edge.Class} {edge.Member} -> {edge.Owner} pin {string.Join(",", edge.OwnerPins)}: {Status}");
            // With no distances, the parenthetical with distance and bound is left off.
            return Distances.IsEmpty
                ? line
                : line + string.Create(CultureInfo.InvariantCulture,
                    $" (distance {string.Join(",", Distances)}, bound {IntentLocalityMeasure.Threshold(edge.Class)})");
        }
    }
}
