/*
 * Checks whether a quantity kind and unit pair is one of a fixed list, and holds a validated
 * min–max range tied to such a pair. `DesignRange` checks its text fields and bounds when it is
 * constructed. It counts as supported for qualification only when its pair is in
 * `DesignUnitCatalog` and it has no extension data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Logical;

public static class DesignUnitCatalog
{
    /// <summary>
    /// Lookups compare both strings of the tuple exactly, so "mv" or "Ohm" are not found. A unit
    /// can be valid under several kinds, such as "s" for time and skew, but "kohm" is valid for
    /// resistance only, not impedance.
    /// </summary>
    private static readonly HashSet<(string QuantityKind, string Unit)> s_supported = new()
    {
        ("voltage", "V"), ("voltage", "mV"), ("voltage", "uV"),
        ("current", "A"), ("current", "mA"), ("current", "uA"),
        ("power", "W"), ("power", "mW"),
        ("resistance", "ohm"), ("resistance", "kohm"), ("resistance", "Mohm"),
        ("impedance", "ohm"),
        ("capacitance", "F"), ("capacitance", "mF"), ("capacitance", "uF"),
        ("capacitance", "nF"), ("capacitance", "pF"),
        ("inductance", "H"), ("inductance", "mH"), ("inductance", "uH"),
        ("inductance", "nH"),
        ("frequency", "Hz"), ("frequency", "kHz"), ("frequency", "MHz"),
        ("frequency", "GHz"),
        ("length", "m"), ("length", "mm"), ("length", "um"), ("length", "nm"),
        ("area", "mm2"),
        ("current-density", "A/mm2"),
        ("time", "s"), ("time", "ms"), ("time", "us"), ("time", "ns"),
        ("time", "ps"),
        ("skew", "s"), ("skew", "ms"), ("skew", "us"), ("skew", "ns"),
        ("skew", "ps"),
        ("temperature", "degC"), ("temperature", "K"),
        ("thermal-resistance", "K/W"), ("thermal-resistance", "degC/W"),
        ("angle", "deg"), ("angle", "rad"),
        ("ratio", "1"), ("ratio", "%")
    };

    public static bool IsSupported(string quantityKind, string unit) =>
        s_supported.Contains((quantityKind, unit));
}

public sealed record DesignRange : ExtensibleDesignRecord
{
    [JsonConstructor]
    public DesignRange(
        string quantityKind,
        string unit,
        decimal minimum,
        decimal maximum,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null) : base(extensionData)
    {
        QuantityKind = ContractPrimitives.RequireText(
            quantityKind,
            nameof(quantityKind));
        Unit = ContractPrimitives.RequireText(unit, nameof(unit));
        // Equal bounds are allowed: minimum 5 and maximum 5 give a one-point range, and
        // `Contains(5)` is true.
        if (minimum > maximum)
        {
            throw new ArgumentException(
                "A design range minimum cannot exceed its maximum.",
                nameof(minimum));
        }

        Minimum = minimum;
        Maximum = maximum;
    }

    public string QuantityKind { get; }
    public string Unit { get; }
    public decimal Minimum { get; }
    public decimal Maximum { get; }

    /// <summary>
    /// A derived flag, so it is kept out of the JSON. It returns false rather than throwing when
    /// the pair is unknown or extension data is present.
    /// </summary>
    [JsonIgnore]
    public bool IsSupportedForQualification =>
        DesignUnitCatalog.IsSupported(QuantityKind, Unit) &&
        ExtensionData.Count == 0;

    /// <summary>
    /// Both ends are inclusive: for 0..10, `Contains(10)` is true and `Contains(10.0001)` is false.
    /// No unit conversion is done, so the value must already be in `Unit`.
    /// </summary>
    public bool Contains(decimal value) => value >= Minimum && value <= Maximum;
}
