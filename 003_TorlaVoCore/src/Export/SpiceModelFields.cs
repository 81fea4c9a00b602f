using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Export;

/// <summary>
/// The KiCad simulation fields of a symbol that choose its SPICE card: <c>Sim.Device</c>,
/// <c>Sim.Name</c>, <c>Sim.Pins</c>, <c>Sim.Enable</c>, or their legacy forms <c>Spice_Primitive</c>,
/// <c>Spice_Model</c>, <c>Spice_Node_Sequence</c>, <c>Spice_Netlist_Enabled</c>.
/// </summary>
public sealed class SpiceModelFields
{
    public string? Device { get; private init; }

    /// <summary>The model (or subcircuit) name the part simulates as.</summary>
    public string? Model { get; private init; }

    /// <summary><c>Sim.Pins</c>: "symbol-pin=model-pin" pairs.</summary>
    public string? Pins { get; private init; }

    /// <summary><c>Spice_Node_Sequence</c>: the symbol pin numbers in node order.</summary>
    public string? NodeSequence { get; private init; }

    /// <summary>The part is switched off for simulation (<c>Sim.Enable</c> 0, <c>Spice_Netlist_Enabled</c> N).</summary>
    public bool ExcludeFromSim { get; private init; }

    /// <summary>Whether the symbol carries any simulation field at all.</summary>
    public bool HasAny { get; private init; }

    /// <summary>The SPICE card letter <see cref="Device"/> names, or null when none is set or known.</summary>
    public char? DeviceLetter => Device?.Trim().ToUpperInvariant() switch
    {
        "R" or "C" or "L" or "D" or "V" or "I" or "Q" or "M" or "X" => Device.Trim().ToUpperInvariant()[0],
        "NPN" or "PNP" => 'Q',
        "NMOS" or "PMOS" => 'M',
        "SUBCKT" or "SPICE" => 'X',
        _ => null,
    };

    public static SpiceModelFields Read(SchSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        string? Field(string name, string legacy = "")
        {
            var field = symbol.Fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? symbol.Fields.FirstOrDefault(f => legacy.Length > 0 && f.Name.Equals(legacy, StringComparison.OrdinalIgnoreCase));
            return string.IsNullOrWhiteSpace(field?.Value) ? null : field.Value.Trim();
        }

        var enable = Field("Sim.Enable", "Spice_Netlist_Enabled");
        return new SpiceModelFields
        {
            Device = Field("Sim.Device", "Spice_Primitive"),
            Model = Field("Sim.Name", "Spice_Model"),
            Pins = Field("Sim.Pins"),
            NodeSequence = Field("Spice_Node_Sequence"),
            ExcludeFromSim = enable is "0" or "N" or "n" || string.Equals(enable, "false", StringComparison.OrdinalIgnoreCase),
            HasAny = symbol.Fields.Any(f => f.Name.StartsWith("Sim.", StringComparison.OrdinalIgnoreCase)
                || f.Name.StartsWith("Spice_", StringComparison.OrdinalIgnoreCase)),
        };
    }
}
