/*
 * The X/Y coordinate used by anchors, datums, holes and outline primitives.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models.Workflow;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MechanicalPoint
{
    public double X { get; set; }
    public double Y { get; set; }
}
