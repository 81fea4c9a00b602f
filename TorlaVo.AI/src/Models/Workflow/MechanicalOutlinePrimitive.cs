/*
 * One outline segment given by a kind and its points; unknown JSON properties are rejected when
 * deserializing.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models.Workflow;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MechanicalOutlinePrimitive
{
    public MechanicalPrimitiveKind Kind { get; set; }
    /// <summary>
    /// Start has no default object, so it is null until assigned or read from JSON.
    /// </summary>
    public MechanicalPoint Start { get; set; } = null!;
    public MechanicalPoint? Mid { get; set; }
    public MechanicalPoint? End { get; set; }
    public MechanicalPoint? Center { get; set; }
    public double? RadiusMm { get; set; }
}
