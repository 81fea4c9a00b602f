using System.Text;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Export;

/// <summary>
/// Writes a schematic as a SPICE deck: one card per placed reference (the units of a multi-unit
/// part joined), primitives (R, C, L, D, Q, M, V, I) for the parts whose kind is known and an
/// <c>X</c> subcircuit call for every other part. Nodes are the net names
/// (<see cref="ToSpiceNodeName"/>); a pin on no net is written as <c>?</c>.
/// </summary>
public static class SpiceNetlistExporter
{
    /// <summary>The node written for a pin that is on no net.</summary>
    public const string UnresolvedNode = "?";

    // Library ids of diode symbols (the simulation check gives the same ones a diode model).
    private static readonly HashSet<string> s_diodeLibIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "Device:D", "Device:D_Small", "Device:D_Zener", "Device:D_Schottky", "Device:LED", "Device:LED_Small",
    };

    private static readonly HashSet<string> s_groundNets = new(StringComparer.OrdinalIgnoreCase)
    {
        "0", "GND", "GNDA", "GNDD", "GNDREF", "GNDPWR", "AGND", "DGND", "PGND", "Earth",
    };

    public static string Generate(Schematic schematic, SpiceExportSettings settings)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(settings);

        var netOfPin = new Dictionary<(SchSymbol Symbol, string Pin), string>();
        foreach (var net in SchematicNetGraph.Build(schematic).Nets.Values)
        {
            foreach (var pin in net.Pins)
            {
                netOfPin[(pin.Symbol, pin.PinNumber)] = net.Name;
            }
        }

        var deck = new StringBuilder();
        deck.Append(".title ").AppendLine(settings.Title);
        foreach (var placed in schematic.Symbols
                     .Where(symbol => !string.IsNullOrEmpty(symbol.Reference) && !symbol.Reference.StartsWith('#'))
                     .GroupBy(symbol => symbol.Reference, StringComparer.Ordinal)
                     .OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            var symbol = placed.First();
            var fields = settings.HonorKicadSpiceFields ? SpiceModelFields.Read(symbol) : null;
            if (fields is { ExcludeFromSim: true } || settings.ExcludeReferences.Contains(symbol.Reference))
            {
                continue;
            }

            // The pins of every placed unit with those shared by all units (unit 0), body style 1.
            var pins = new List<(SchSymbol Symbol, LibSymbolPin Pin)>();
            if (SchematicGeometry.ResolveLibSymbol(schematic, symbol) is { } libSymbol)
            {
                var units = placed.GroupBy(unit => unit.Unit).ToDictionary(group => group.Key, group => group.First());
                foreach (var sub in libSymbol.SubSymbols.Where(sub => sub.BodyStyle <= 1).OrderBy(sub => sub.Unit))
                {
                    var owner = sub.Unit == 0 ? symbol : units.GetValueOrDefault(sub.Unit);
                    if (owner is not null)
                    {
                        pins.AddRange(sub.Pins
                            .Where(pin => pins.All(known => known.Pin.Number != pin.Number))
                            .Select(pin => (owner, pin)));
                    }
                }
            }

            var kind = CardKind(symbol, fields, pins.Count);
            var ordered = Order(kind, fields, pins);
            var name = char.ToUpperInvariant(symbol.Reference[0]) == kind ? symbol.Reference : kind + symbol.Reference;
            if (settings.ExcludeReferences.Contains(name))
            {
                continue;
            }

            var nodes = ordered.Select(pin => ToSpiceNodeName(netOfPin.GetValueOrDefault((pin.Symbol, pin.Pin.Number))));
            var modelName = fields is not null && !string.IsNullOrWhiteSpace(fields.Model) ? fields.Model : symbol.Value;
            var last = kind switch
            {
                'R' or 'C' or 'L' or 'V' or 'I' => symbol.Value?.Trim() ?? string.Empty,
                // A model or subcircuit name is needed even for a part with no value.
                _ => new[] { Token(modelName), Token(symbol.LibId), symbol.Reference }.First(token => token.Length > 0),
            };
            if (settings.IncludeComments)
            {
                deck.Append("* ").Append(symbol.Reference).Append(' ').Append(symbol.LibId).Append(' ').AppendLine(symbol.Value);
            }
            deck.AppendLine(string.Join(' ', new[] { name }.Concat(nodes).Append(last).Where(token => token.Length > 0)));
        }
        deck.AppendLine(".end");
        return deck.ToString();
    }

    /// <summary>
    /// The deck node of a net: ground nets are <c>0</c>, a leading sheet-path slash is dropped and
    /// characters a SPICE token cannot carry become '_'; no net is <see cref="UnresolvedNode"/>.
    /// </summary>
    public static string ToSpiceNodeName(string? net)
    {
        var name = net?.Trim().TrimStart('/');
        if (string.IsNullOrEmpty(name))
        {
            return UnresolvedNode;
        }
        if (s_groundNets.Contains(name))
        {
            return "0";
        }
        var node = new StringBuilder(name.Length);
        foreach (var ch in name)
        {
            node.Append(char.IsAsciiLetterOrDigit(ch) || ch is '_' or '+' or '-' or '.' or '/' ? ch : '_');
        }
        return node.ToString();
    }

    /// <summary>
    /// The card letter: the KiCad simulation device when honoured, else a transistor or diode
    /// symbol's library id, else the reference's letter; a part whose pin count does not fit that
    /// primitive, or whose letter names none, is an X subcircuit call.
    /// </summary>
    private static char CardKind(SchSymbol symbol, SpiceModelFields? fields, int pinCount)
    {
        var libId = symbol.LibId;
        var kind = fields?.DeviceLetter
            ?? (libId.Contains("Q_NPN", StringComparison.OrdinalIgnoreCase) || libId.Contains("Q_PNP", StringComparison.OrdinalIgnoreCase) ? 'Q'
                : libId.Contains("Q_NMOS", StringComparison.OrdinalIgnoreCase) || libId.Contains("Q_PMOS", StringComparison.OrdinalIgnoreCase) ? 'M'
                : s_diodeLibIds.Contains(libId) ? 'D'
                : char.ToUpperInvariant(symbol.Reference[0]));
        var fits = kind switch
        {
            'R' or 'C' or 'L' or 'D' or 'V' or 'I' => pinCount == 2,
            'Q' or 'M' => pinCount is 3 or 4,
            _ => false,
        };
        return fits ? kind : 'X';
    }

    /// <summary>
    /// The pins in node order: Sim.Pins / Spice_Node_Sequence when honoured, else by pin name for
    /// D (A K), Q (C B E) and M (D G S, bulk B or the source), else as the symbol lists them.
    /// </summary>
    private static List<(SchSymbol Symbol, LibSymbolPin Pin)> Order(
        char kind, SpiceModelFields? fields, List<(SchSymbol Symbol, LibSymbolPin Pin)> pins)
    {
        IReadOnlyList<LibSymbolPin> resolved = pins.Select(pin => pin.Pin).ToList();
        if (fields is { HasAny: true } && SpicePinOrderResolver.TryResolve(fields, resolved, ref resolved))
        {
            pins = resolved.Select(pin => pins.First(known => known.Pin == pin)).ToList();
        }
        else
        {
            string[] names = kind switch
            {
                'D' => ["A", "K"],
                'Q' => ["C", "B", "E"],
                'M' => ["D", "G", "S"],
                _ => [],
            };
            var named = names
                .Select(name => pins.FindIndex(pin => string.Equals(pin.Pin.Name, name, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (names.Length > 0 && named.All(index => index >= 0))
            {
                var bulk = pins.FindIndex(pin => string.Equals(pin.Pin.Name, "B", StringComparison.OrdinalIgnoreCase));
                pins = named.Append(kind == 'M' && bulk >= 0 ? bulk : -1).Where(index => index >= 0).Select(index => pins[index]).ToList();
            }
        }
        // A BJT card has three nodes (the substrate is ground); a MOSFET card four (bulk on the source).
        return kind switch
        {
            'Q' => pins.Take(3).ToList(),
            'M' when pins.Count == 3 => [.. pins, pins[2]],
            _ => pins,
        };
    }

    private static string Token(string? text) =>
        string.Join('_', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
