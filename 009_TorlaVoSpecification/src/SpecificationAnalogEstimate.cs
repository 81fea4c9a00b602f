using System.Globalization;

namespace TorlaVo.Specification;

/// <summary>
/// Range, noise and headroom along an analog chain. A voltage-gain stage multiplies its input
/// range by its gain and adds its output offset; a transimpedance stage turns a current in µA into
/// mV through its kΩ gain. Uncorrelated noise adds in root-sum-square. The ADC step is its input
/// span over 2^bits and its ideal quantization noise that step over √12. Unknown inputs stay unknown.
/// </summary>
public sealed record SpecificationAnalogEstimate(
    IReadOnlyList<SpecificationAnalogPointEstimate> Points,
    decimal? LsbMv,
    decimal? IdealQuantizationNoiseRmsMv,
    string SamplingNote)
{
    public static SpecificationAnalogEstimate Calculate(SpecificationAnalogChain chain)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var source = chain.Source;
        string unit = source.Kind switch
        {
            "Voltage (mV)" => "mV",
            "Current (µA)" => "µA",
            _ => throw new ArgumentException("Choose a voltage or current source."),
        };
        if (source.Minimum > source.Maximum || source.NoiseRms < 0) throw new ArgumentException("The source range must be ordered and its noise nonnegative.");
        var points = new List<SpecificationAnalogPointEstimate> { new("source", source.Minimum, source.Maximum, unit, source.NoiseRms, null, null, null) };
        decimal? minimum = source.Minimum, maximum = source.Maximum, noise = source.NoiseRms;
        foreach (var stage in chain.Stages)
        {
            bool transimpedance = stage.Kind switch
            {
                "Voltage gain (V/V)" => false,
                "Transimpedance (kΩ)" => true,
                _ => throw new ArgumentException("Choose a voltage-gain or transimpedance stage."),
            };
            if (transimpedance != (unit == "µA"))
                throw new ArgumentException(transimpedance ? "A transimpedance stage needs a current input." : "A voltage-gain stage needs a voltage input.");
            if (stage.AddedNoiseRmsMv < 0 || stage.LinearMinimumMv > stage.LinearMaximumMv)
                throw new ArgumentException("Stage noise must be nonnegative and its linear range ordered.");
            decimal? low = minimum * stage.Gain + (stage.OffsetMv ?? 0m), high = maximum * stage.Gain + (stage.OffsetMv ?? 0m);
            (minimum, maximum) = low > high ? (high, low) : (low, high);
            noise = RootSumSquare(noise * (stage.Gain is { } gain ? Math.Abs(gain) : null), stage.AddedNoiseRmsMv);
            unit = "mV";
            points.Add(Point(stage.Id, minimum, maximum, unit, noise, minimum - stage.LinearMinimumMv, stage.LinearMaximumMv - maximum,
                "The output leaves this stage's linear range."));
        }
        var adc = chain.Adc;
        if (unit != "mV") throw new ArgumentException("Convert the current to a voltage before the ADC.");
        if (adc.MinimumMv >= adc.MaximumMv || adc.SignalBandwidthHz <= 0 || adc.SampleRateHz <= 0)
            throw new ArgumentException("The ADC range must be ordered and its bandwidth and sample rate positive.");
        points.Add(Point("adc", minimum, maximum, unit, noise, minimum - adc.MinimumMv, adc.MaximumMv - maximum,
            "The signal exceeds the ADC input range."));
        decimal? lsb = adc.Bits is { } bits ? (adc.MaximumMv - adc.MinimumMv) / (decimal)Math.Pow(2, bits) : null;
        decimal? quantization = lsb is { } step ? step / (decimal)Math.Sqrt(12) : null;
        string sampling = adc.SampleRateHz is { } rate && adc.SignalBandwidthHz is { } bandwidth
            ? rate >= 2 * bandwidth
                ? string.Create(CultureInfo.InvariantCulture, $"Sampling at {rate} samples/s covers the {bandwidth} Hz bandwidth at the Nyquist rate; anti-alias filtering and settling still need review.")
                : string.Create(CultureInfo.InvariantCulture, $"Sampling at {rate} samples/s is below twice the {bandwidth} Hz bandwidth, so the signal aliases.")
            : "Sampling adequacy is unknown until the bandwidth and sample rate are entered.";
        return new(points, lsb, quantization, sampling);
    }

    private static SpecificationAnalogPointEstimate Point(string id, decimal? minimum, decimal? maximum, string unit,
        decimal? noise, decimal? lower, decimal? upper, string issue) =>
        new(id, minimum, maximum, unit, noise, lower, upper, lower < 0 || upper < 0 ? issue : null);

    private static decimal? RootSumSquare(decimal? first, decimal? second) =>
        first is { } a && second is { } b ? (decimal)Math.Sqrt((double)(a * a + b * b)) : null;
}

/// <summary>
/// The estimated range and RMS noise at one point of a chain, its lower and upper headroom in mV
/// where the point has limits, and the issue when the range exceeds them.
/// </summary>
public sealed record SpecificationAnalogPointEstimate(
    string Id,
    decimal? Minimum,
    decimal? Maximum,
    string Unit,
    decimal? NoiseRms,
    decimal? LowerMarginMv,
    decimal? UpperMarginMv,
    string? Issue);
