/*
 * Edits one point of an analog signal chain (a sensor source, an amplifier stage or the ADC) as
 * keyed text fields, and converts between those fields and the domain records. The static
 * factories Source, Stage and Adc create an editor from a record with a fixed set of field keys.
 * BuildSource, BuildStage and BuildAdc read those keys back. Every field Value edit is forwarded
 * as a Content change. Changing Kind relabels fields by position, so UpdateLabels relies on the
 * order the factories use: Minimum, Maximum, Noise for a source, and Gain first for a stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorlaVo.Specification;

public sealed class SpecificationAnalogPointEditor : SpecificationViewForm
{
    private string _title;
    private string _kind;
    private bool _selected;
    private string _summary = "";

    private SpecificationAnalogPointEditor(
        string id,
        string title,
        string kind,
        IReadOnlyList<string> kinds,
        params SpecificationAnalogNumberEditor[] fields)
    {
        Id = id;
        _title = title;
        _kind = kind;
        Kinds = kinds;
        Fields = fields;
        // Only Value edits are forwarded as a Content change; Label changes made by UpdateLabels
        // are not, so relabeling does not look like a content edit.
        foreach (var field in fields)
            field.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(SpecificationAnalogNumberEditor.Value))
                    this.Changed(nameof(Content));
            };
        // The Source factory passes empty labels, so this first call is what gives sensor fields
        // their text.
        UpdateLabels();
    }

    public string Id { get; }
    public IReadOnlyList<SpecificationAnalogNumberEditor> Fields { get; }
    public IReadOnlyList<string> Kinds { get; }
    public bool HasKind => Kinds.Count > 0;
    /// <summary>
    /// Any id other than "source" or "adc" counts as a stage, whatever the stage record's id is.
    /// </summary>
    public bool IsStage => Id is not "source" and not "adc";

    public string Title
    {
        get => _title;
        set
        {
            this.Set(ref _title, value);
            this.Changed(nameof(Content));
        }
    }

    public string Kind
    {
        get => _kind;
        set
        {
            // A null Kind is ignored, keeping the previous kind and labels.
            if (value is null) return;
            this.Set(ref _kind, value);
            UpdateLabels();
            this.Changed(nameof(Content));
        }
    }

    public string Summary
    {
        get => _summary;
        internal set => this.Set(ref _summary, value);
    }

    public bool IsSelected
    {
        get => _selected;
        internal set => this.Set(ref _selected, value);
    }
    public string Role => Id switch { "source" => "01 · SENSOR", "adc" => "→ · ADC", _ => "→ · AMPLIFIER" };

    /// <summary>
    /// A new snapshot is built on every read, and its Fields part is a lazy Select over the fields'
    /// current text values.
    /// </summary>
    public object Content => new
    {
        Id,
        Title,
        Kind,
        Fields = Fields.Select(input => new { input.Key, input.Value })
    };
    public string Guidance => Id switch
    {
        "source" => "Describe the full sensor output range, including ambient and DC background. Noise is integrated RMS in the selected source unit.",
        "adc" => "Set the usable ADC input range, nominal bit count and baseband sampling budget. Ideal quantization assumes uniformly distributed error; actual converter noise, settling and filtering need verification.",
        _ => "Output = signed gain × input + offset. Transimpedance uses µA × signed kΩ = mV; enter the transfer sign, not just resistor magnitude. Added noise is output-referred RMS."
    };

    /// <summary>
    /// Single throws if the key is absent or repeated, so each Build method must be called only on
    /// an editor made by the matching factory (BuildAdc on a source editor throws).
    /// </summary>
    private decimal? Number(string key) => SpecificationDesignViewEditor.Parse(Fields.Single(field => field.Key == key).Value);

    internal SpecificationAnalogSource BuildSource() =>
        new(Title, Kind, Number("Minimum"), Number("Maximum"), Number("Noise"));
    internal SpecificationAnalogStage BuildStage() =>
        new(Id, Title, Kind, Number("Gain"), Number("Offset"), Number("Noise"), Number("Minimum"), Number("Maximum"));
    internal SpecificationAnalogAdc BuildAdc()
    {
        var bits = Number("Bits");
        // Unknown (null) bits are allowed. For example, 12 passes, while 12.5, 0 and 33 throw, so
        // the int cast below never truncates.
        if (bits is { } value && (value != decimal.Truncate(value) || value < 1 || value > 32))
            throw new ArgumentException("ADC resolution must be a whole number from 1 to 32, or unknown.");
        return new(Title, Number("Minimum"), Number("Maximum"), (int?)bits, Number("Bandwidth"), Number("SampleRate"));
    }
    /// <summary>
    /// The empty labels here are replaced by UpdateLabels, which sets them from the chosen unit.
    /// </summary>
    internal static SpecificationAnalogPointEditor Source(SpecificationAnalogSource source)
        => new("source", source.Title, source.Kind, ["Voltage (mV)", "Current (µA)"],
            new("Minimum", "", source.Minimum), new("Maximum", "", source.Maximum), new("Noise", "", source.NoiseRms));

    internal static SpecificationAnalogPointEditor Stage(SpecificationAnalogStage stage)
        => new(stage.Id, stage.Title, stage.Kind, ["Voltage gain (V/V)", "Transimpedance (kΩ)"],
            new("Gain", "", stage.Gain), new("Offset", "Output offset (mV)", stage.OffsetMv),
            new("Noise", "Added output noise (mV RMS)", stage.AddedNoiseRmsMv),
            new("Minimum", "Linear output minimum (mV)", stage.LinearMinimumMv),
            new("Maximum", "Linear output maximum (mV)", stage.LinearMaximumMv));

    /// <summary>
    /// The empty kind list makes HasKind false, and Kind stays "ADC".
    /// </summary>
    internal static SpecificationAnalogPointEditor Adc(SpecificationAnalogAdc adc)
        => new("adc", adc.Title, "ADC", [],
            new("Minimum", "ADC minimum (mV)", adc.MinimumMv),
            new("Maximum", "ADC maximum (mV)", adc.MaximumMv),
            new("Bits", "ADC resolution (bits)", adc.Bits),
            new("Bandwidth", "Signal bandwidth (Hz)", adc.SignalBandwidthHz),
            new("SampleRate", "Sample rate (samples/s)", adc.SampleRateHz));

    private void UpdateLabels()
    {
        if (Id == "source")
        {
            // Any kind other than exactly "Current (µA)" falls back to mV labels.
            var unit = Kind == "Current (µA)" ? "µA" : "mV";
            Fields[0].Label = $"Sensor minimum ({unit})";
            Fields[1].Label = $"Sensor maximum ({unit})";
            Fields[2].Label = $"Sensor noise ({unit} RMS)";
        }
        else if (IsStage)
        {
            // Only the Gain label depends on the stage kind; the other stage fields keep their
            // factory labels.
            Fields[0].Label = Kind == "Transimpedance (kΩ)" ? "Signed transimpedance (kΩ)" : "Signed voltage gain (V/V)";
        }
    }
}

/// <summary>
/// Holds one number as text so partial input can be typed. Key is the lookup name used by Number
/// and stays fixed.
/// </summary>
public sealed class SpecificationAnalogNumberEditor : SpecificationViewForm
{
    private string _value;
    private string _label;

    public SpecificationAnalogNumberEditor(string key, string label, decimal? initial)
    {
        _value = SpecificationDesignViewEditor.Format(initial);
        _label = label;
        Key = key;
    }

    public string Key { get; }
    /// <summary>
    /// Key "SampleRate" gives "SpecificationAnalogSampleRate".
    /// </summary>
    public string AutomationId => "SpecificationAnalog" + Key;
    public string Label
    {
        get => _label;
        internal set => this.Set(ref _label, value);
    }
    public string Value
    {
        get => _value;
        set => this.Set(ref _value, value);
    }
}
