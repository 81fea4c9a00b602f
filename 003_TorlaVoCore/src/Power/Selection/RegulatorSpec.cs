namespace TorlaVo.Core.Power.Selection;

/// <summary>What a converter asks of its regulator: its kind, nominal input and output voltages and output current.</summary>
public sealed record RegulatorSpec(
    ConverterKind Kind,
    double VinNominalV,
    double VoutV,
    double IoutA)
{
    /// <summary>The spec a budget converter asks for; null when its input or output voltage is unknown.</summary>
    public static RegulatorSpec? FromConverter(ConverterBudget converter)
    {
        ArgumentNullException.ThrowIfNull(converter);
        return converter is { InputVoltageV: double vin, OutputVoltageV: double vout } && vin > 0 && vout > 0
            ? new RegulatorSpec(converter.Kind, vin, vout, Math.Max(0, converter.OutputCurrentA))
            : null;
    }
}
