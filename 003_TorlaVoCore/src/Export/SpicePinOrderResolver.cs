using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Export;

/// <summary>
/// Orders a symbol's pins as its SPICE model expects them, from <c>Sim.Pins</c> or
/// <c>Spice_Node_Sequence</c>.
/// </summary>
public static class SpicePinOrderResolver
{
    /// <summary>
    /// On success <paramref name="resolved"/> holds every pin of <paramref name="pins"/> in model
    /// order: model pins that are numbers ascending, else the device's own order (D: A K;
    /// Q: C B E S; M: D G S B; others + -). A pin left unmapped or a model pin not known leaves
    /// <paramref name="resolved"/> untouched and returns false.
    /// </summary>
    public static bool TryResolve(SpiceModelFields fields, IReadOnlyList<LibSymbolPin> pins, ref IReadOnlyList<LibSymbolPin> resolved)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(pins);

        List<(string SymbolPin, double Rank)> order = [];
        if (fields.Pins is { } map)
        {
            string[] modelOrder = fields.DeviceLetter switch
            {
                'D' => ["A", "K"],
                'Q' => ["C", "B", "E", "S"],
                'M' => ["D", "G", "S", "B"],
                _ => ["+", "-"],
            };
            foreach (var pair in map.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                if (parts.Length != 2)
                {
                    return false;
                }
                var rank = double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var number)
                    ? number
                    : Array.FindIndex(modelOrder, name => name.Equals(parts[1], StringComparison.OrdinalIgnoreCase));
                if (rank < 0)
                {
                    return false;
                }
                order.Add((parts[0], rank));
            }
        }
        else if (fields.NodeSequence is { } sequence)
        {
            order = sequence.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select((number, index) => (number, (double)index))
                .ToList();
        }

        if (order.Count != pins.Count)
        {
            return false;
        }
        var ordered = new List<LibSymbolPin>(pins.Count);
        foreach (var (symbolPin, _) in order.OrderBy(entry => entry.Rank))
        {
            var pin = pins.FirstOrDefault(candidate => candidate.Number == symbolPin);
            if (pin is null || ordered.Contains(pin))
            {
                return false;
            }
            ordered.Add(pin);
        }
        resolved = ordered;
        return true;
    }
}
