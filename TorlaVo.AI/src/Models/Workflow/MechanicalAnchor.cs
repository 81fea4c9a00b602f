/*
 * Positions one referenced part with a point, a rotation and a board side. Deserialization fails
 * on unknown JSON properties, and Side is written as its enum name rather than a number.
 */
using System.Text.Json.Serialization;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Models.Workflow;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MechanicalAnchor
{
    public string Reference { get; set; } = string.Empty;
    public MechanicalPoint Position { get; set; } = new();
    public double RotationDegrees { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BoardSide Side { get; set; }
    public string? Role { get; set; }
    public List<string> EvidenceIds { get; set; } = [];
}
