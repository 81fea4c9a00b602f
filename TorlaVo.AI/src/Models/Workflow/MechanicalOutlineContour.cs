/*
 * Groups outline primitives under one id and role, with supporting evidence ids. Unknown JSON
 * properties make deserialization fail.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models.Workflow;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MechanicalOutlineContour
{
    public string Id { get; set; } = string.Empty;
    public MechanicalContourRole Role { get; set; }
    public List<MechanicalOutlinePrimitive> Primitives { get; set; } = [];
    public List<string> EvidenceIds { get; set; } = [];
}
