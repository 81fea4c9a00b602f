/*
 * Defines the board's reference origin and axis convention, named "BOARD_DATUM" by default and
 * applied to fabrication outputs and the grid unless turned off. Unknown JSON properties make
 * deserialization fail.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models.Workflow;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MechanicalDatum
{
    public string Id { get; set; } = "BOARD_DATUM";
    public MechanicalPoint Origin { get; set; } = new();
    public bool UseForFabricationOutputs { get; set; } = true;
    public bool UseForGrid { get; set; } = true;
    public MechanicalAxisConvention AxisConvention { get; set; }
    public List<string> EvidenceIds { get; set; } = [];
}
