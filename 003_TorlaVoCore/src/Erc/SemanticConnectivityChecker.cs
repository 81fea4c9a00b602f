using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Erc;

/// <summary>
/// Compares the nets a schematic draws with the pin-to-net connections it should have. Net names
/// are not compared, only which pins share a net: expected pins found on no net or missing, one
/// expected net split over several drawn nets, and drawn nets joining pins of different expected nets.
/// </summary>
public static class SemanticConnectivityChecker
{
    public static SemanticConnectivityReport Check(IReadOnlyList<ExpectedPinNet> expected, SchematicNetGraph graph)
    {
        // An expected pin is keyed as the compiler places it: by pin name, else by pin number.
        var actual = new Dictionary<(string Reference, string Pin), string>();
        foreach (var net in graph.Nets.Values)
            foreach (var pin in net.Pins)
                actual[(pin.Symbol.Reference, pin.PinNumber)] = net.Name;
        foreach (var net in graph.Nets.Values)
            foreach (var pin in net.Pins.Where(p => p.LibPin.Name.Length > 0))
                actual[(pin.Symbol.Reference, pin.LibPin.Name)] = net.Name;
        var placed = graph.UnconnectedPins.SelectMany(p => new[] { (p.Symbol.Reference, p.PinNumber), (p.Symbol.Reference, p.LibPin.Name) }).ToHashSet();

        var mismatches = new List<SemanticConnectivityMismatch>();
        foreach (var pin in expected)
        {
            if (actual.ContainsKey((pin.Reference, pin.Pin))) continue;
            mismatches.Add(placed.Contains((pin.Reference, pin.Pin))
                ? new(SemanticConnectivityMismatchKind.PinUnconnected, $"{pin.Reference}.{pin.Pin} should be on {pin.ExpectedNet} but is not connected", [pin])
                : new(SemanticConnectivityMismatchKind.PinMissing, $"{pin.Reference}.{pin.Pin} is not in the schematic", [pin]));
        }
        var connected = expected.Where(p => actual.ContainsKey((p.Reference, p.Pin))).ToList();
        foreach (var group in connected.GroupBy(p => p.ExpectedNet, StringComparer.Ordinal))
        {
            var drawn = group.Select(p => actual[(p.Reference, p.Pin)]).Distinct(StringComparer.Ordinal).ToList();
            if (drawn.Count > 1)
                mismatches.Add(new(SemanticConnectivityMismatchKind.NetSplit,
                    $"Net {group.Key} is drawn as {drawn.Count} separate nets ({string.Join(", ", drawn)})", group.ToList()));
        }
        foreach (var group in connected.GroupBy(p => actual[(p.Reference, p.Pin)], StringComparer.Ordinal))
        {
            var wanted = group.Select(p => p.ExpectedNet).Distinct(StringComparer.Ordinal).ToList();
            if (wanted.Count > 1)
                mismatches.Add(new(SemanticConnectivityMismatchKind.NetsMerged,
                    $"Drawn net {group.Key} joins nets that should be separate ({string.Join(", ", wanted)})", group.ToList()));
        }
        return mismatches.Count == 0 ? SemanticConnectivityReport.Consistent : new SemanticConnectivityReport(mismatches);
    }

    /// <summary>The same check over a sheet and its loaded child sheets.</summary>
    public static SemanticConnectivityReport CheckHierarchy(IReadOnlyList<ExpectedPinNet> expected, Schematic root, string? rootName = null) =>
        Check(expected, SchematicNetGraph.BuildHierarchy(root, rootName ?? "root"));
}
