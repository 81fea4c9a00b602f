/*
 * Resolves net names for the pins a change batch joins, using a union-find over string keys for
 * new pins, existing pins, requested net names and nets that existing pins already sit on. Resolve
 * walks the connections, merges keys into groups, picks one name per group and stores it under
 * every pin key, which OfNew and OfExisting then look up.
 */
namespace TorlaVo.AI.Ir.Change;

using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

/// <summary>
/// The batch's own net names (change_sheet.md §6): joined pins take a
/// <c>Net-(X-pin)</c> name; a pin joined to an existing named net adopts that name.
/// </summary>
public sealed class BatchNets
{
    /// <summary>
    /// Maps only N: and E: pin keys to their resolved name; the named: and existing: pseudo-keys
    /// are never stored.
    /// </summary>
    private readonly Dictionary<string, string> _net;

    private BatchNets(Dictionary<string, string> net)
    {
        _net = net;
    }

    /// <summary>
    /// Returns null for a pin that never took part in a union, since only grouped keys get an
    /// entry.
    /// </summary>
    public string? OfNew(string reference, string pin) => _net.GetValueOrDefault(NewKey(reference, pin));

    public string? OfExisting(Guid symbolId, string pin) => _net.GetValueOrDefault(ExistingKey(symbolId, pin));

    public static BatchNets Resolve(
        ChangeSnapshot snapshot,
        SheetOccurrence occurrence,
        IReadOnlyDictionary<Vector2L, string> existingPinNets,
        ChangeBatch batch)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(occurrence);
        ArgumentNullException.ThrowIfNull(existingPinNets);
        ArgumentNullException.ThrowIfNull(batch);

        var parent = new Dictionary<string, string>(StringComparer.Ordinal);
        var order = new List<string>();
        var display = new Dictionary<string, string>(StringComparer.Ordinal);

        // Registers an unseen key as its own root in first-seen order, then walks parent links up
        // to the root without compressing the path.
        string Find(string key)
        {
            if (!parent.ContainsKey(key))
            {
                parent[key] = key;
                order.Add(key);
            }

            while (parent[key] != key)
            {
                key = parent[key];
            }

            return key;
        }

        void Union(string a, string b)
        {
            var ra = Find(a);
            var rb = Find(b);
            if (ra != rb)
            {
                // The second root hangs under the first; which root wins does not affect naming,
                // which reads the order list instead.
                parent[rb] = ra;
            }
        }

        string Key(TerminalRef terminal)
        {
            if (terminal.IsNew)
            {
                var key = NewKey(terminal.Reference, terminal.PinNumber);
                display.TryAdd(key, terminal.Reference + "-" + terminal.PinNumber);
                return key;
            }

            var existing = ExistingKey(terminal.SymbolId!.Value, terminal.PinNumber);
            display.TryAdd(existing, terminal.Reference + "-" + terminal.PinNumber);

            // An existing pin that already sits on a net brings that net's name along.
            if (snapshot.Items.GetValueOrDefault(terminal.SymbolId.Value) is SchSymbol symbol
                && DocumentPinGeometry.TryPin(occurrence.Sheet, symbol, terminal.PinNumber, out var pin)
                && existingPinNets.TryGetValue(pin.World, out var existingNet))
            {
                // Joining the pin to an existing: pseudo-key lets its group later adopt that net's
                // name.
                Union("existing:" + existingNet, existing);
            }

            return existing;
        }

        foreach (var connection in batch.Connections)
        {
            var left = Key(connection.Terminal);

            // A connection carrying a net name joins only that name and ignores Other.
            if (connection.Net is { } name)
            {
                Union("named:" + name, left);
                continue;
            }

            if (connection.Other is { } other)
            {
                Union(left, Key(other));
            }
        }

        var net = new Dictionary<string, string>(StringComparer.Ordinal);

        // GroupBy keeps groups in the order of their first-seen key.
        foreach (var group in order.GroupBy(Find))
        {
            // A group joined to a named net carries that name, else the name of an
            // existing net one of its pins sits on; otherwise it is named after its
            // first pin, existing pins first.
            var name = group.Where(k => k.StartsWith("named:", StringComparison.Ordinal)).Select(k => k[6..]).Order(StringComparer.Ordinal).FirstOrDefault()
                ?? group.Where(k => k.StartsWith("existing:", StringComparison.Ordinal)).Select(k => k[9..]).Order(StringComparer.Ordinal).FirstOrDefault();

            // The slices 6.. and 9.. strip the named: and existing: prefixes. A group reaching
            // this line holds only pin keys, so First always finds one: new R1 pin 1 joined to new
            // C1 pin 2 gives Net-(R1-1), but if C1 were an existing part whose pin sits on no net,
            // it gives Net-(C1-2).
            name ??= "Net-(" + display[group.Where(display.ContainsKey).OrderBy(k => k.StartsWith("E:", StringComparison.Ordinal) ? 0 : 1).ThenBy(key => order.IndexOf(key)).First()] + ")";

            foreach (var key in group.Where(k => k.StartsWith("N:", StringComparison.Ordinal) || k.StartsWith("E:", StringComparison.Ordinal)))
            {
                net[key] = name;
            }
        }

        return new BatchNets(net);
    }

    private static string NewKey(string reference, string pin) => "N:" + reference + "." + pin;

    private static string ExistingKey(Guid symbolId, string pin) => "E:" + symbolId.ToString("N") + "." + pin;
}
