/*
 * Declares the physical stackup unit and layer-kind enums, serialized to JSON by member name, with
 * millimetres as the only unit.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models.Workflow;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PhysicalStackupUnits
{
    Millimetres
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PhysicalStackupLayerKind
{
    Copper,
    DielectricCore,
    DielectricPrepreg,
    SolderMask,
    SolderPaste,
    SilkScreen
}
