namespace TorlaVo.Core.Power.Selection;

/// <summary>What a converter asks of its regulator: its kind, nominal input and output voltages and output current.</summary>
public sealed record RegulatorSpec(
    ConverterKind Kind,
    double VinNominalV,
    double VoutV,
    double IoutA);
