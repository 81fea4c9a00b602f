using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power.Materialization;

namespace TorlaVo.AI.Power.Materialization;

/// <summary>
/// Reads a regulator symbol's pinout into pin roles by the pins' own names (VIN/IN, VOUT/OUT,
/// GND, EN, FB/ADJ, SW/LX, BOOT/BST), so a placed regulator is wired by its real pinout. A pin
/// whose name names no role is left out; the first pin of a role (in unit order) holds it.
/// </summary>
public static class RegulatorPinMapper
{
    public static IReadOnlyDictionary<RegulatorPinRole, LibSymbolPin> Map(LibSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var map = new Dictionary<RegulatorPinRole, LibSymbolPin>();
        foreach (LibSymbolPin pin in Pins(symbol))
        {
            if (RoleOf(pin.Name) is { } role)
                map.TryAdd(role, pin);
        }
        return map;
    }

    /// <summary>Every pin of every unit, each pin number once.</summary>
    internal static IEnumerable<LibSymbolPin> Pins(LibSymbol symbol)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sub in symbol.SubSymbols)
        {
            if (sub.BodyStyle > 1)
                continue;
            foreach (var pin in sub.Pins)
            {
                if (pin.Number.Length == 0 || seen.Add(pin.Number))
                    yield return pin;
            }
        }
    }

    /// <summary>The role a pin name stands for; null for any other name.</summary>
    internal static RegulatorPinRole? RoleOf(string name)
    {
        // KiCad writes an active-low name as ~{EN}; the bar and braces do not change the role.
        string n = name.Replace("~", "", StringComparison.Ordinal).Replace("{", "", StringComparison.Ordinal)
            .Replace("}", "", StringComparison.Ordinal).Trim().ToUpperInvariant();
        return n switch
        {
            "VIN" or "IN" or "VI" or "PVIN" or "VCC" or "VDD" or "INPUT" => RegulatorPinRole.Vin,
            "VOUT" or "OUT" or "VO" or "OUTPUT" or "SENSE" => RegulatorPinRole.Vout,
            "GND" or "PGND" or "AGND" or "VSS" or "EP" or "PAD" => RegulatorPinRole.Gnd,
            "EN" or "ENABLE" or "SHDN" or "SHUTDOWN" or "CE" or "ON/OFF" or "RUN" => RegulatorPinRole.Enable,
            "FB" or "ADJ" or "VFB" or "ADJ/GND" => RegulatorPinRole.Feedback,
            "SW" or "LX" or "PH" or "SW1" => RegulatorPinRole.Switch,
            "BOOT" or "BST" or "CB" or "BS" => RegulatorPinRole.Boot,
            _ => null,
        };
    }
}
