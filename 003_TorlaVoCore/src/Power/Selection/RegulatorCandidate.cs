namespace TorlaVo.Core.Power.Selection;

/// <summary>A regulator part proposed for a <see cref="RegulatorSpec"/>: its part number, kind and whether its output is adjustable.</summary>
public sealed record RegulatorCandidate(
    string Mpn,
    ConverterKind Kind,
    bool IsAdjustable)
{
    /// <summary>Datasheet ratings; null where the source did not state one (the scorer refuses what it cannot check).</summary>
    public double? VinMinV { get; init; }
    public double? VinMaxV { get; init; }
    /// <summary>The fixed output of a fixed part, or the lowest settable output of an adjustable one.</summary>
    public double? VoutMinV { get; init; }
    /// <summary>The highest settable output of an adjustable part; a fixed part leaves it null.</summary>
    public double? VoutMaxV { get; init; }
    public double? IoutMaxA { get; init; }
    /// <summary>Linear regulators: the input-output headroom the part needs at full load.</summary>
    public double? DropoutV { get; init; }
    /// <summary>Adjustable parts: the feedback reference the divider is sized against.</summary>
    public double? FeedbackReferenceV { get; init; }
}
