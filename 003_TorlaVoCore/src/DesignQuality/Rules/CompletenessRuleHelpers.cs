using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Rules;

/// <summary>Net and reference lookups shared by the completeness rules.</summary>
public static class CompletenessRuleHelpers
{
    /// <summary>
    /// True when the reference is the letter followed by a digit, as "C1" for 'C'; "CONN1" and
    /// "C?" do not count. The letter is compared case-insensitively.
    /// </summary>
    public static bool RefDesHasPrefix(string? reference, char prefix) =>
        reference is { Length: >= 2 } &&
        char.ToUpperInvariant(reference[0]) == char.ToUpperInvariant(prefix) &&
        char.IsAsciiDigit(reference[1]);

    /// <summary>The distinct names of the nets each symbol (by ID) has a pin on, in net order.</summary>
    public static Dictionary<Guid, List<string>> BuildSymbolNetMap(SchematicNetGraph netGraph)
    {
        ArgumentNullException.ThrowIfNull(netGraph);
        var map = new Dictionary<Guid, List<string>>();
        foreach (var net in netGraph.Nets.Values)
        {
            foreach (var pin in net.Pins)
            {
                if (!map.TryGetValue(pin.Symbol.Id, out var nets)) map[pin.Symbol.Id] = nets = [];
                if (!nets.Contains(net.Name)) nets.Add(net.Name);
            }
        }
        return map;
    }

    /// <summary>
    /// True when some two-pin part of the reference class (such as 'C') has one pin on the net and
    /// the other on a net the predicate accepts, as a capacitor from a crystal terminal to ground.
    /// </summary>
    public static bool HasTwoPinClassBridging(
        Schematic schematic,
        SchematicQualityContext context,
        Dictionary<Guid, List<string>> symbolNets,
        char referenceClass,
        string net,
        Func<string, bool> otherSide)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);
        return schematic.Symbols.Any(symbol =>
            RefDesHasPrefix(symbol.Reference, referenceClass) &&
            context.Geometry.Pins(symbol).Count == 2 &&
            symbolNets.TryGetValue(symbol.Id, out var nets) &&
            nets.Contains(net) &&
            nets.Any(other => other != net && otherSide(other)));
    }
}
