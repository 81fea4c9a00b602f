using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Erc;

/// <summary>
/// The nets of a schematic, found as KiCad finds them: wires join at their ends and wherever an
/// end, pin or label lies on another wire; pins and labels at one point join; local labels of one
/// name join within a sheet; global labels and power symbols of one name join everywhere;
/// hierarchical labels join the parent's sheet pin of the same name.
/// </summary>
public sealed class SchematicNetGraph
{
    /// <summary>Nets by name.</summary>
    public Dictionary<string, SchNet> Nets { get; } = new(StringComparer.Ordinal);
    /// <summary>Pins touching nothing (no wire, other pin, label or no-connect flag).</summary>
    public List<SchNetPin> UnconnectedPins { get; } = [];
    /// <summary>The occurrence path of each sheet index ("root", "root/Sheet1"...).</summary>
    public List<string> OccurrencePaths { get; } = [];

    readonly List<List<SchNetFragment>> _fragments = [];

    /// <summary>The wire-connected group at <paramref name="position"/> of sheet <paramref name="sheetIndex"/>.</summary>
    public SchNetFragment? FragmentAt(int sheetIndex, Vector2L position) =>
        sheetIndex < _fragments.Count ? _fragments[sheetIndex].FirstOrDefault(f => f.Contains(position)) : null;

    /// <summary>One sheet on its own.</summary>
    public static SchematicNetGraph Build(Schematic sheet) => Create([new(sheet, "root", -1, null)]);

    /// <summary>The sheet and its loaded child sheets, each child sheet file taken once.</summary>
    public static SchematicNetGraph BuildHierarchy(Schematic root, string rootName = "root") => Create(Walk(root, rootName, once: true));

    /// <summary>The sheet and every occurrence of its loaded child sheets.</summary>
    public static SchematicNetGraph BuildOccurrences(Schematic root, string rootName = "root") => Create(Walk(root, rootName, once: false));

    sealed record Occurrence(Schematic Sheet, string Path, int Parent, SchSheet? Box);

    static List<Occurrence> Walk(Schematic root, string rootName, bool once)
    {
        var list = new List<Occurrence> { new(root, rootName, -1, null) };
        var seen = new HashSet<Schematic>(ReferenceEqualityComparer.Instance) { root };
        for (int i = 0; i < list.Count; i++)
        {
            foreach (var box in list[i].Sheet.Sheets)
            {
                if (box.SubSchematic is not { } child) continue;
                if (once && !seen.Add(child)) continue;
                if (list.Take(i + 1).Any(o => ReferenceEquals(o.Sheet, child) && IsAncestor(list, i, o))) continue;
                list.Add(new Occurrence(child, $"{list[i].Path}/{box.SheetName}", i, box));
            }
        }
        return list;
    }

    static bool IsAncestor(List<Occurrence> list, int index, Occurrence candidate)
    {
        for (int i = index; i >= 0; i = list[i].Parent)
            if (ReferenceEquals(list[i], candidate)) return true;
        return false;
    }

    sealed class UnionFind
    {
        readonly List<int> _parent = [];
        public int Add()
        {
            _parent.Add(_parent.Count);
            return _parent.Count - 1;
        }
        public int Find(int x)
        {
            while (_parent[x] != x) x = _parent[x] = _parent[_parent[x]];
            return x;
        }
        public void Union(int a, int b) => _parent[Find(a)] = Find(b);
    }

    static SchematicNetGraph Create(List<Occurrence> occurrences)
    {
        var graph = new SchematicNetGraph();
        var uf = new UnionFind();
        var pins = new List<(SchNetPin Pin, int Node, bool Power, string? PowerName)>();
        var names = new List<(int Node, string Name, int Rank)>();
        var globalNodes = new Dictionary<string, int>(StringComparer.Ordinal);
        var localNodes = new Dictionary<(int, string), int>();
        var hierarchical = new Dictionary<(int, string), int>();
        var sheetPins = new List<(int Parent, SchSheet Box, string Name, int Node)>();
        var touched = new HashSet<int>();

        for (int s = 0; s < occurrences.Count; s++)
        {
            var occ = occurrences[s];
            var sheet = occ.Sheet;
            graph.OccurrencePaths.Add(occ.Path);
            var geometry = SchematicGeometry.Build(sheet);
            var wires = sheet.Wires.Select(w => (Wire: w, Node: uf.Add())).ToList();
            var points = new List<(Vector2L At, int Node, bool Counts)>();

            int PointNode(Vector2L at, bool counts)
            {
                var node = uf.Add();
                points.Add((at, node, counts));
                return node;
            }

            var sheetPinsHere = new List<(SchNetPin Pin, int Node)>();
            foreach (var symbol in sheet.Symbols)
            {
                var power = geometry.IsPowerSymbol(symbol);
                foreach (var (libPin, qp) in geometry.PlacedPins(symbol))
                {
                    var pin = new SchNetPin(symbol, libPin, qp.PinNumber, qp.World, s);
                    var node = PointNode(qp.World, true);
                    // Only a power symbol's power-input pin names a global net (KiCad's rule): PWR_FLAG's output pin names none.
                    pins.Add((pin, node, power, power && libPin.ElectricalType == PinElectricalType.PowerIn ? symbol.Value : null));
                    sheetPinsHere.Add((pin, node));
                }
            }
            foreach (var label in sheet.Labels)
            {
                var node = PointNode(label.Position, true);
                names.Add((node, occ.Parent < 0 ? label.Name : $"/{occ.Path.Split('/', 2).ElementAtOrDefault(1)}/{label.Name}".Replace("//", "/"), 2));
                if (localNodes.TryGetValue((s, label.Name), out var other)) uf.Union(node, other);
                else localNodes[(s, label.Name)] = node;
            }
            foreach (var label in sheet.GlobalLabels)
            {
                var node = PointNode(label.Position, true);
                names.Add((node, label.Name, 0));
                if (globalNodes.TryGetValue(label.Name, out var other)) uf.Union(node, other);
                else globalNodes[label.Name] = node;
            }
            foreach (var label in sheet.HierarchicalLabels)
            {
                var node = PointNode(label.Position, true);
                names.Add((node, $"/{occ.Path.Split('/', 2).ElementAtOrDefault(1)}/{label.Name}".Replace("//", "/"), 3));
                if (hierarchical.TryGetValue((s, label.Name), out var other)) uf.Union(node, other);
                else hierarchical[(s, label.Name)] = node;
            }
            foreach (var box in sheet.Sheets)
                foreach (var sheetPin in box.Pins)
                    sheetPins.Add((s, box, sheetPin.Name, PointNode(sheetPin.Position, true)));
            foreach (var j in sheet.Junctions) PointNode(j.Position, false);
            var noConnects = sheet.NoConnects.Select(n => PointNode(n.Position, true)).ToHashSet();

            // Wires join each other at shared ends and where one's end lies on the other.
            for (int a = 0; a < wires.Count; a++)
                for (int b = a + 1; b < wires.Count; b++)
                {
                    var (wa, wb) = (wires[a].Wire, wires[b].Wire);
                    if (OnWire(wa.Start, wb) || OnWire(wa.End, wb) || OnWire(wb.Start, wa) || OnWire(wb.End, wa))
                        uf.Union(wires[a].Node, wires[b].Node);
                }
            foreach (var (at, node, _) in points)
                foreach (var (wire, wireNode) in wires)
                    if (OnWire(at, wire)) uf.Union(node, wireNode);
            foreach (var group in points.GroupBy(p => p.At))
            {
                var first = group.First().Node;
                foreach (var p in group.Skip(1)) uf.Union(first, p.Node);
            }

            // Fragments: what the wires and shared points of this sheet join, before any names.
            var fragments = new Dictionary<int, SchNetFragment>();
            SchNetFragment FragmentOf(int node)
            {
                var root = uf.Find(node);
                if (!fragments.TryGetValue(root, out var f)) fragments[root] = f = new SchNetFragment();
                return f;
            }
            foreach (var (wire, node) in wires) FragmentOf(node).Wires.Add(wire);
            foreach (var (pin, node) in sheetPinsHere) FragmentOf(node).Pins.Add(pin);
            foreach (var (at, node, _) in points) FragmentOf(node).Points.Add(at);
            graph._fragments.Add(fragments.Values.ToList());

            // A pin touches something when its fragment holds a wire, another point that counts, or
            // a no-connect flag.
            foreach (var (pin, node) in sheetPinsHere)
            {
                var fragment = FragmentOf(node);
                var root = uf.Find(node);
                var others = points.Count(p => p.Counts && uf.Find(p.Node) == root) - 1;
                if (fragment.Wires.Count > 0 || others > 0 || noConnects.Any(n => uf.Find(n) == root))
                    touched.Add(node);
            }
        }

        // Hierarchical labels join the parent's sheet pin of the same name.
        foreach (var (parent, box, name, node) in sheetPins)
        {
            var child = occurrences.FindIndex(o => o.Parent == parent && ReferenceEquals(o.Box, box));
            if (child >= 0 && hierarchical.TryGetValue((child, name), out var labelNode)) uf.Union(node, labelNode);
        }
        // Power symbols name global nets by their value.
        foreach (var (pin, node, power, powerName) in pins)
        {
            if (!power || string.IsNullOrEmpty(powerName)) continue;
            names.Add((node, powerName, 1));
            if (globalNodes.TryGetValue(powerName, out var other)) uf.Union(node, other);
            else globalNodes[powerName] = node;
        }

        var netNames = new Dictionary<int, string>();
        foreach (var (node, name, _) in names.OrderBy(n => n.Rank).ThenBy(n => n.Name, StringComparer.Ordinal))
            netNames.TryAdd(uf.Find(node), name);
        foreach (var group in pins.GroupBy(p => uf.Find(p.Node)))
        {
            var name = netNames.GetValueOrDefault(group.Key);
            if (name is null)
            {
                var first = group.OrderBy(p => p.Pin.Symbol.Reference, StringComparer.Ordinal).ThenBy(p => p.Pin.PinNumber, StringComparer.Ordinal).First();
                name = $"Net-({first.Pin.Symbol.Reference}-Pad{first.Pin.PinNumber})";
            }
            if (group.Count() == 1 && !touched.Contains(group.First().Node))
            {
                graph.UnconnectedPins.Add(group.First().Pin);
                continue;
            }
            if (!graph.Nets.TryGetValue(name, out var net)) graph.Nets[name] = net = new SchNet(name);
            net.Pins.AddRange(group.Select(p => p.Pin));
        }
        return graph;
    }

    /// <summary>True when the point lies on the wire, its ends included.</summary>
    static bool OnWire(Vector2L p, SchWire wire) => SegmentGeometry.OnSegment(wire.Start, wire.End, p);
}
