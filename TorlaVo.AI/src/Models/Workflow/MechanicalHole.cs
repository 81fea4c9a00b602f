/*
 * Describes one mechanical hole by its center, shape, diameter, rotation and plating, with
 * optional slot length, pad diameter and net name. Unknown JSON properties make deserialization
 * fail.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.AI.Models.Workflow;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed class MechanicalHole
{
    public string Id { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public MechanicalPoint Center { get; set; } = new();
    public MechanicalHoleShape Shape { get; set; }
    public double DiameterMm { get; set; }
    /// <summary>
    /// SlotLengthMm and PadDiameterMm are nullable, so a missing value stays distinct from zero;
    /// HeadDiameterMm is not nullable and defaults to 0.
    /// </summary>
    public double? SlotLengthMm { get; set; }
    public double RotationDegrees { get; set; }
    public double? PadDiameterMm { get; set; }
    public double HeadDiameterMm { get; set; }
    public MechanicalHolePlating Plating { get; set; }
    public string? NetName { get; set; }
    public List<string> EvidenceIds { get; set; } = [];
}
