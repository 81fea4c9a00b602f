using System.Collections.Immutable;
using System.Runtime.InteropServices;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.AI.Ir.Change;

/// <summary>
/// The change-class check: compare the connectivity the batch's own terminals set up
/// against the connectivity the batch's own requests specified.
///
/// It compares the net partitions of the two snapshots (net names namespace-qualified),
/// where a pin with no connection at all forms a singleton "alone:" group. A union-find
/// over the same terminal keys, the batch's named nets and the pre-batch nets decides
/// which terminals and nets the batch meant to be joined.
/// </summary>
public static class ConnectivityDelta
{
    /// <summary>
    /// Returns one message per distinct issue, in discovery order; an empty array means the batch's
    /// requested connectivity matches the post-batch nets.
    /// </summary>
    public static ImmutableArray<string> Check(ChangeSnapshot before, ChangeSnapshot after, ChangeBatch batch)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(batch);

        Partition p0 = Partition.Of(before.Root);
        Partition p1 = Partition.Of(after.Root);
        UnionFind groups = new();
        Dictionary<string, string> newKeys = NewTerminalKeys(before, after, batch);

        // A new pin with no resolved post-batch key gets a "missing:" key with no '|', so
        // IsTerminal skips it and it appears in no snapshot.
        string Key(TerminalRef terminal) => terminal.IsNew
            ? newKeys.GetValueOrDefault(terminal.Reference + "." + terminal.PinNumber, "missing:" + terminal.Reference + "." + terminal.PinNumber)
            : ConnectivityDelta.Key(terminal.OccurrencePath, terminal.SymbolId!.Value, terminal.PinNumber);

        // The batch as computed wiring: its own connections and net-naming labels give the
        // batch-only connectivity among the batch's own terminals (and, through a named
        // net, the pre-batch nets of that name).
        foreach (Connection connection in batch.Connections)
        {
            string fromKey = Key(connection.Terminal);
            if (connection.Net is { } net)
            {
                // Every terminal naming the same net meets at one "named:" node, even when no
                // pre-batch net has that name.
                groups.Union(fromKey, "named:" + net);
                // A named net can match several hierarchical nets, such as "A/VCC" and "B/VCC";
                // all of them are joined through the one handle.
                foreach (string name in p0.NetsNamed(net))
                    groups.Union("named:" + net, "net:" + name);
            }
            else if (connection.Other is { } other)
            {
                groups.Union(fromKey, Key(other));
            }
        }

        // A terminal that existed before the batch stays joined to its pre-batch net.
        foreach (var (member, _) in groups.Members().Where(m => p0.NetOf.ContainsKey(m.Key)).ToList())
        {
            groups.Union(member, "net:" + p0.NetOf[member]);
        }

        List<string> issues = [];

        // A pre-batch net whose remaining terminals now sit in more than one net was split.
        foreach (var pair in p0.Terminals)
        {
            string key = pair.Key;
            // Terminals removed by the batch are dropped here, so a deleted pin never counts
            // toward a split.
            var was = pair.Value.Where(p1.NetOf.ContainsKey).ToList();
            if (was.Select(t => p1.NetOf[t]).Distinct(StringComparer.Ordinal).Count() > 1)
                issues.Add($"net {key} split");
        }

        // A post-batch net that holds terminals of several pre-batch nets which no request
        // joined: merged without a request.
        foreach (List<string> was in p1.Terminals.Values)
        {
            IEnumerable<string> inBaselineNets = was.Where(p0.NetOf.ContainsKey)
                .Select(t => p0.NetOf[t]).Distinct(StringComparer.Ordinal);
            List<string> nets = inBaselineNets.ToList();
            if (nets.Count <= 1)
                continue;
            // Pre-batch nets count as requested-joined only when their "net:" handles share a
            // root; two or more roots mean some pair was joined by no request.
            if (nets.Select(n => groups.Find("net:" + n)).Distinct(StringComparer.Ordinal).Count() > 1)
                issues.Add($"nets {string.Join(", ", nets.OrderBy(x => x, StringComparer.Ordinal))} merged without a request");
        }

        // Terminals the requests put into one union-find group, where after the edit they
        // sit in different nets.
        foreach (IGrouping<string, string> group in groups.Members().Keys
            .Where(IsTerminal)
            .GroupBy(groups.Find)
            .Where(g => g.Count() > 1))
        {
            List<string> present = group.Where(p1.NetOf.ContainsKey).Select(t => p1.NetOf[t]).Distinct(StringComparer.Ordinal).ToList();
            if (present.Count > 1)
                issues.Add($"requested connection not made between {string.Join(", ", group.OrderBy(x => x, StringComparer.Ordinal))}");
        }

        // A new terminal in the batch's claimed net, disconnected, or in the right net but
        // alone or with the wrong members.
        HashSet<string> intended = batch.IntendedOpen.Concat(batch.NoConnects)
            .Where(t => t.IsNew)
            .Select(t => t.Reference + "." + t.PinNumber)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var (pinRef, key) in newKeys)
        {
            string net = p1.NetOf.GetValueOrDefault(key, "alone:" + key);
            // An "alone:" net, or a net missing from Terminals, falls back to just this key, so
            // others is empty.
            List<string> others = p1.Terminals.GetValueOrDefault(net, [key]).Where(k => k != key).ToList();
            if (intended.Contains(pinRef))
            {
                // The batch said this pin was left open; it must not have been carried into
                // a real connection.
                if (others.Count > 0)
                    issues.Add($"open terminal {pinRef} joined a net");
                continue;
            }
            string group = groups.Find(key);
            // A pre-existing co-member is judged by its pre-batch net's handle; a new one by its
            // own key, which is its own root if no request touched it.
            if (others.Any(m => p0.NetOf.TryGetValue(m, out string? old)
                ? groups.Find("net:" + old) != group
                : groups.Find(m) != group))
            {
                issues.Add($"new terminal {pinRef} joined a net it was not connected to");
            }
            // Scans the whole union-find for terminals in the same group that ended up in a
            // different post-batch net than this pin.
            if (groups.Members().Any(m => groups.Find(m.Key) == group && IsTerminal(m.Key)
                && p1.NetOf.TryGetValue(m.Key, out string? other) && other != net))
            {
                issues.Add($"new terminal {pinRef} did not join every terminal it was connected to");
            }
        }

        // The per-pin loop can add the same message more than once, so duplicates are removed
        // here.
        return [.. issues.Distinct(StringComparer.Ordinal)];
    }

    // The underlying pin terminals partition into nets in each of the two snapshots; only
    // the terminal (occurrence-path|symbol|pin) ↔ net-name correspondence is used.
    private sealed class Partition
    {
        // NetOf maps a terminal to its net's name: the full namespace-qualified name for a
        // terminal that belongs to a net, but for an "alone:" terminal (no connect anywhere)
        // the name is computed from the terminal's identity, so the same unconnected
        // terminal maps to the same key in both snapshots.
        public Dictionary<string, string> NetOf { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Inverse of NetOf: each net name maps to its terminals in insertion order; every key
        /// appears in exactly one list.
        /// </summary>
        public Dictionary<string, List<string>> Terminals { get; } = new(StringComparer.Ordinal);
        private readonly List<string> _names = [];

        public static Partition Of(Schematic root)
        {
            Partition partition = new();
            SchematicNetGraph graph = SchematicNetGraph.BuildOccurrences(root, "root");
            foreach (SchNet net in graph.Nets.Values)
            {
                partition._names.Add(net.Name);
                // References starting with '#' are left out of every net; such symbols are the
                // same kind the new-part scan skips.
                foreach (SchNetPin pin in net.Pins.Where(p => !p.Symbol.Reference.StartsWith('#')))
                    partition.Add(ConnectivityDelta.Key(graph.OccurrencePaths[pin.SheetIndex], pin.Symbol.Id, pin.PinNumber), net.Name);
            }
            foreach (SchNetPin pin in graph.UnconnectedPins.Where(p => !p.Symbol.Reference.StartsWith('#')))
            {
                // A pin with no net at all is its own group.
                string key = ConnectivityDelta.Key(graph.OccurrencePaths[pin.SheetIndex], pin.Symbol.Id, pin.PinNumber);
                partition.Add(key, "alone:" + key);
            }
            return partition;
        }

        // Nets whose name is, or whose namespace-qualified name ends with /<name>, match.
        public IEnumerable<string> NetsNamed(string name) => _names.Where(n =>
            string.Equals(n, name, StringComparison.Ordinal) || n.EndsWith("/" + name, StringComparison.Ordinal));

        private void Add(string key, string net)
        {
            // The first net seen for a key wins; a later net or unconnected entry for the same key
            // is ignored.
            if (!NetOf.TryAdd(key, net))
                return;
            if (!Terminals.TryGetValue(net, out List<string>? members))
                Terminals[net] = members = [];
            members.Add(key);
        }
    }

    /// <summary>
    /// Example: path "root/a", symbol id 0x…12, pin "3" gives "root/a|&lt;32 hex digits&gt;|3"; the
    /// '|' marks a terminal key.
    /// </summary>
    private static string Key(string occurrencePath, Guid symbolId, string pin) => occurrencePath + "|" + symbolId.ToString("N") + "|" + pin;

    // A "net:"/"named:" member is a handle, not a terminal.
    private static bool IsTerminal(string member) => member.Contains('|', StringComparison.Ordinal);

    // A string-keyed union-find: three node kinds (terminal keys, "net:Name", and
    // "named:Name" for a batch-named net), so that the terminals group by the batch's own
    // connectivity and through the nets they belong to.
    private sealed class UnionFind
    {
        private readonly Dictionary<string, string> _parent = new(StringComparer.Ordinal);

        /// <summary>
        /// No path compression: each lookup walks to the root, so cost grows with chain depth;
        /// unseen members become their own root.
        /// </summary>
        public string Find(string member)
        {
            _parent.TryAdd(member, member);
            while (_parent[member] != member)
                member = _parent[member];
            return member;
        }

        public void Union(string a, string b)
        {
            string ra = Find(a), rb = Find(b);
            if (ra != rb)
                _parent[rb] = ra;
        }

        /// <summary>
        /// Returns the live parent map; Find on an unseen member adds to it, so callers should not
        /// enumerate it while calling Find.
        /// </summary>
        public Dictionary<string, string> Members() => _parent;
    }

    // A new part's terminals, by their post-batch key: the new symbol instance is the one in
    // the part's target occurrence of the post-batch snapshot that is not in the pre-batch
    // snapshot and carries the part's reference there.
    private static Dictionary<string, string> NewTerminalKeys(ChangeSnapshot before, ChangeSnapshot after, ChangeBatch batch)
    {
        Dictionary<string, string> keys = new(StringComparer.Ordinal);
        foreach (NewPart part in batch.NewParts.Where(p => !p.Reference.StartsWith('#')))
        {
            // The symbol must be absent from the pre-batch items and carry the part's reference in
            // that occurrence; with no match the part gets no keys.
            SchSymbol? symbol = after.FindOccurrence(part.TargetOccurrencePath)?.Sheet.Symbols
                .FirstOrDefault(s => !before.Items.ContainsKey(s.Id) && DocumentPlanProjection.ReferenceIn(s, part.TargetOccurrencePath) == part.Reference);
            if (symbol is null)
                continue;
            // A probe instance of unit 1, body style 1: the pins come from the sub-symbols
            // of the part's definition that such an instance would draw.
            SchSymbol probe = new() { LibId = part.LibIdAsWritten, Unit = 1, BodyStyle = 1 };
            foreach (string pin in part.Definition.SubSymbols
                .Where(sub => SchematicLibraryTextGeometry.IsSubSymbolVisible(probe, sub))
                .SelectMany(sub => sub.Pins)
                .Select(p => p.Number).Distinct(StringComparer.Ordinal))
                keys[part.Reference + "." + pin] = Key(part.TargetOccurrencePath, symbol.Id, pin);
        }
        return keys;
    }
}
