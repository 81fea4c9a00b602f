using System.Security.Cryptography;
using System.Text.Json;
using TorlaVo.AI.Experts;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Providers;
using TorlaVo.Bindings;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Services;

namespace TorlaVo.AI.Power;

/// <summary>How a rail block got its power-stage prefill — positive provenance; Unresolved is
/// the explicit blocked case.</summary>
public enum PrefillSource
{
    /// <summary>
    /// Listed from the most direct grounding to the weakest; every value except Unresolved names an
    /// actual origin for the prefilled value.
    /// </summary>
    SchematicNet,                // named-net correlation against the project's own schematic
    NetName,                     // a rail or source read from its net name alone
    PowerTreeTrace,              // traced through the power tree (converter input to output)
    RegulatorSymbol,             // a regulator symbol identified in the instantiated subgraph
    ComponentAnnotation,         // passive/FET identity from the deterministic component search
    ConsumptionEstimate,         // the supply-capacity analysis for the rail's regulator
    DatasheetLookup,             // a datasheet lookup
    ComponentSelection,          // an already approved component-selection value
    Unresolved                   // nothing grounded a value — the explicit blocked case, never a fabrication
}
