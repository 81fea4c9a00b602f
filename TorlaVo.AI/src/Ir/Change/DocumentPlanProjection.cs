/*
 * Turns one sheet occurrence of the document into a SchematicLayoutPlan the planner can work on.
 * Build first looks up, in the whole-hierarchy net graph, the net at each pin position of this
 * occurrence, then walks the sheet's symbols: power symbols become planned power symbols, and the
 * rest become DesignParts carrying the nets found at their pins. Each wire gets the net of the
 * cluster of touching wires it belongs to, and junctions, labels and no-connects are copied
 * across. The same existing-part map plus the caller's new parts then seed a DocumentPlanGeometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TorlaVo.AI.Ir.Change;

using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Part;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

/// <summary>A document sheet projected into the planner's layout plan, together with the
/// geometry that answers pin and box questions for existing and new parts.</summary>
public sealed class DocumentPlanProjection
{
    /// <summary>
    /// Symbol id to the part made for it; power symbols get no entry, so PartOf throws
    /// KeyNotFoundException for them.
    /// </summary>
    readonly Dictionary<Guid, DesignPart> _partBySymbol;

    DocumentPlanProjection(SchematicLayoutPlan plan, DocumentPlanGeometry geometry,
        Dictionary<Guid, DesignPart> partBySymbol, IReadOnlyDictionary<Vector2L, string> pinNets)
    {
        Plan = plan;
        Geometry = geometry;
        _partBySymbol = partBySymbol;
        PinNets = pinNets;
    }

    public SchematicLayoutPlan Plan { get; }

    public DocumentPlanGeometry Geometry { get; }

    /// <summary>Net name by pin world position, for the projected sheet occurrence.</summary>
    public IReadOnlyDictionary<Vector2L, string> PinNets { get; }

    public DesignPart PartOf(Guid symbolId) => _partBySymbol[symbolId];

    public static bool IsPowerSymbol(Schematic sheet, SchSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(symbol);
        // The "power:" library prefix decides without resolving a definition; otherwise the
        // resolved definition's power flag does.
        return symbol.LibId.StartsWith("power:", StringComparison.Ordinal)
            || (DocumentPinGeometry.TryResolve(sheet, symbol, out LibSymbol definition) && definition.IsPower);
    }

    public static DocumentPlanProjection Build(ChangeSnapshot snapshot, SheetOccurrence occurrence,
        IReadOnlyList<(DesignPart Part, LibSymbol Definition)> newParts)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(occurrence);
        ArgumentNullException.ThrowIfNull(newParts);

        Schematic sheet = occurrence.Sheet;
        Dictionary<Vector2L, string> pinNets = PinNetsOf(snapshot, occurrence);
        var plan = new SchematicLayoutPlan();
        var partBySymbol = new Dictionary<Guid, DesignPart>();
        // Reference equality keeps each part tied to its own symbol however DesignPart compares
        // values.
        var existing = new Dictionary<DesignPart, SchSymbol>(ReferenceEqualityComparer.Instance);

        foreach (SchSymbol symbol in sheet.Symbols)
        {
            if (IsPowerSymbol(sheet, symbol))
            {
                // Every power symbol gets the fixed direction (0, -1) rather than one derived from
                // its orientation.
                plan.PowerSymbols.Add(new PlannedPowerSymbol(symbol.Value, symbol.Position, new Vector2L(0, -1), symbol.Orientation));
            }
            else
            {
                var part = new DesignPart
                {
                    RefDes = ReferenceIn(symbol, occurrence.Path),
                    Value = symbol.Value,
                    SymbolLibId = symbol.LibId,
                    FootprintLibId = symbol.GetFieldValue("Footprint"),
                    BlockInstance = "existing:" + symbol.Id.ToString("N"),
                };
                foreach (DocumentPin pin in DocumentPinGeometry.Pins(sheet, symbol))
                {
                    // Only pins sitting on a known net position get a net; with duplicate pin
                    // numbers the first pin wins.
                    if (pinNets.TryGetValue(pin.World, out string? net))
                        part.PinNets.TryAdd(pin.Number, net);
                }

                partBySymbol[symbol.Id] = part;
                existing[part] = symbol;
                plan.Symbols.Add(new PlacedSymbol(part, symbol.Position, symbol.Orientation, symbol.Mirror, default(TextPlacement), false));
            }
        }

        foreach ((SchWire wire, string? net) in WireNets(sheet, pinNets))
            plan.Wires.Add(new PlannedWire(wire.Start, wire.End, net));

        plan.Junctions.AddRange(sheet.Junctions.Select(j => new PlannedJunction(j.Position)));
        plan.Labels.AddRange(sheet.Labels.Select(l => new PlannedLabel(l.Name, l.Position, l.Orientation, l.JustifyH, l.JustifyV)));
        plan.BoundaryLabels.AddRange(sheet.GlobalLabels.Select(g => new PlannedBoundaryLabel(g.Name, g.Position, g.Orientation, g.Shape)));
        plan.BoundaryLabels.AddRange(sheet.HierarchicalLabels.Select(h => new PlannedBoundaryLabel(h.Name, h.Position, h.Orientation, h.Shape)));
        plan.NoConnects.AddRange(sheet.NoConnects.Select(n => new PlannedNoConnect(n.Position)));

        var geometry = new DocumentPlanGeometry(sheet, existing, newParts);
        return new DocumentPlanProjection(plan, geometry, partBySymbol, pinNets);
    }

    /// <summary>The reference the symbol carries in the given occurrence, falling back to its own.</summary>
    internal static string ReferenceIn(SchSymbol symbol, string occurrencePath)
    {
        SchSymbolInstance? instance = symbol.Instances.FirstOrDefault(i => string.Equals(i.Path, occurrencePath, StringComparison.Ordinal));
        if (!string.IsNullOrEmpty(instance?.Reference))
            return instance.Reference;
        return symbol.Reference;
    }

    static Dictionary<Vector2L, string> PinNetsOf(ChangeSnapshot snapshot, SheetOccurrence occurrence)
    {
        SchematicNetGraph graph = SchematicNetGraph.BuildOccurrences(snapshot.Root, "root");
        // The occurrence's index in the graph's path list is the sheet index its pins carry; a
        // path not found gives -1, no pin matches and the map stays empty.
        int index = graph.OccurrencePaths.ToList().IndexOf(occurrence.Path);
        var pinNets = new Dictionary<Vector2L, string>();
        foreach (SchNet net in graph.Nets.Values)
        {
            foreach (SchNetPin pin in net.Pins.Where(p => p.SheetIndex == index))
                pinNets.TryAdd(pin.WorldPosition, net.Name);
        }
        return pinNets;
    }

    /// <summary>Each wire with the net of the connected wire cluster it belongs to, or null.</summary>
    static List<(SchWire Wire, string? Net)> WireNets(Schematic sheet, Dictionary<Vector2L, string> pinNets)
    {
        List<SchWire> wires = sheet.Wires;
        // Union-find over wire indices: each wire starts as its own root, and Find walks parents
        // to the root without path compression.
        int[] parent = Enumerable.Range(0, wires.Count).ToArray();

        int Find(int i)
        {
            while (parent[i] != i)
                i = parent[i];
            return i;
        }

        // Every pair is compared, so n wires take n(n-1)/2 Touches checks; for example 4 wires
        // take 6.
        for (int i = 0; i < wires.Count; i++)
        {
            for (int j = i + 1; j < wires.Count; j++)
            {
                if (Touches(wires[i], wires[j]))
                    parent[Find(i)] = Find(j);
            }
        }

        var clusterNet = new Dictionary<int, string>();
        // A cluster takes the net of the first pin position found on any of its wires; later nets
        // on the same cluster are ignored.
        foreach ((SchWire wire, int index) in wires.Select((w, n) => (w, n)))
        {
            foreach (string net in pinNets.Where(kv => OnSegment(kv.Key, wire.Start, wire.End)).Select(kv => kv.Value))
                clusterNet.TryAdd(Find(index), net);
        }

        return wires.Select((w, n) => (w, clusterNet.TryGetValue(Find(n), out string? net) ? net : null)).ToList();
    }

    /// <summary>
    /// Two wires touch when an end of either lies on the other, which also covers a T join where
    /// one end meets the other's middle.
    /// </summary>
    static bool Touches(SchWire a, SchWire b)
        => OnSegment(a.Start, b.Start, b.End) || OnSegment(a.End, b.Start, b.End)
        || OnSegment(b.Start, a.Start, a.End) || OnSegment(b.End, a.Start, a.End);

    /// <summary>
    /// A zero cross product means p is collinear with a-b, and the bounds keep it inside the
    /// segment; for a=(0,0), b=(10,0), p=(5,0) the product is 10*0-0*5=0 and 0≤5≤10, so true, while
    /// p=(12,0) fails the X bound.
    /// </summary>
    internal static bool OnSegment(Vector2L p, Vector2L a, Vector2L b)
        => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X) == 0
        && p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X)
        && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);
}
