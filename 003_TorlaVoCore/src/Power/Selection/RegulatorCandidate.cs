namespace TorlaVo.Core.Power.Selection;

/// <summary>A regulator part proposed for a <see cref="RegulatorSpec"/>: its part number, kind and whether its output is adjustable.</summary>
public sealed record RegulatorCandidate(
    string Mpn,
    ConverterKind Kind,
    bool IsAdjustable);
