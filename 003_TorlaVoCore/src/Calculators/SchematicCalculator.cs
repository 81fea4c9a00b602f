namespace TorlaVo.Core.Calculators;

/// <summary>Closed-form values of common schematic motifs, for checking solved circuits against.</summary>
public static class SchematicCalculator
{
    /// <summary>
    /// Output of a two-resistor divider (<paramref name="upperOhms"/> from the input,
    /// <paramref name="lowerOhms"/> to ground) loaded by <paramref name="minimumLoadOhms"/> in
    /// parallel with the lower resistor; an infinite load gives the unloaded Vin·R2/(R1+R2).
    /// </summary>
    public static VoltageDividerResult VoltageDivider(
        double inputVoltage,
        double upperOhms,
        double lowerOhms,
        double minimumLoadOhms)
    {
        var lower = double.IsPositiveInfinity(minimumLoadOhms)
            ? lowerOhms
            : lowerOhms * minimumLoadOhms / (lowerOhms + minimumLoadOhms);
        return new VoltageDividerResult(inputVoltage * lower / (upperOhms + lower));
    }

    /// <summary>The series resistor that sets <paramref name="currentAmps"/> through a diode or LED: (Vs − Vf)/I.</summary>
    public static LedSeriesResistorResult LedSeriesResistor(
        double supplyVoltage,
        double forwardVoltage,
        double currentAmps)
    {
        return new LedSeriesResistorResult((supplyVoltage - forwardVoltage) / currentAmps);
    }
}

public sealed record VoltageDividerResult(double OutputVoltage);

public sealed record LedSeriesResistorResult(double ResistanceOhms);
