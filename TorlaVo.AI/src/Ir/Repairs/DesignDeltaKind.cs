using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.AI.Ir.Routing;

namespace TorlaVo.AI.Ir.Repairs;

/// <summary>The kind of a typed change to the design — never free text.</summary>
public enum DesignDeltaKind
{
    /// <summary>
    /// Each kind is a closed, typed change; a new kind needs a matching handler wherever deltas are
    /// applied, since free text is never accepted.
    /// </summary>
    AddDecoupling,       // a capacitor across a power rail's supply/ground pins
    InsertBlock,         // graft a known-good reusable block
    InsertRailBlock,     // a power IC and its rail block onto an anchor
    SetZoneConnection,   // change a zone's connection
    BiasPlacement,       // bias a named component's placement
    SetBoardSize         // change the board size
}
