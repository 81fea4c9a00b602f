namespace TorlaVo.Specification;

/// <summary>
/// An analog signal chain of the design views: a source, the amplifier stages in signal order and
/// the ADC that samples the result, with its assumptions and related specification objects.
/// </summary>
public sealed record SpecificationAnalogChain(
    string Id,
    string Title,
    SpecificationAnalogSource Source,
    IReadOnlyList<SpecificationAnalogStage> Stages,
    SpecificationAnalogAdc Adc,
    string Assumptions,
    IReadOnlyList<string> RelatedObjectIds)
{
    public IReadOnlyList<SpecificationAnalogStage> Stages { get; set; } = Stages;
    public SpecificationAnalogAdc Adc { get; set; } = Adc;
}

/// <summary>The signal source of a chain: a voltage or current range and its RMS noise, in the unit its kind names.</summary>
public sealed record SpecificationAnalogSource(string Title, string Kind, decimal? Minimum, decimal? Maximum, decimal? NoiseRms);

/// <summary>One amplifier stage: its gain or transimpedance, output offset, added noise and linear output range.</summary>
public sealed record SpecificationAnalogStage(
    string Id,
    string Title,
    string Kind,
    decimal? Gain,
    decimal? OffsetMv,
    decimal? AddedNoiseRmsMv,
    decimal? LinearMinimumMv,
    decimal? LinearMaximumMv);

/// <summary>The ADC ending a chain: its input range, resolution, signal bandwidth and sample rate.</summary>
public sealed record SpecificationAnalogAdc(
    string Title,
    decimal? MinimumMv,
    decimal? MaximumMv,
    int? Bits,
    decimal? SignalBandwidthHz,
    decimal? SampleRateHz);
