using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Power.Decoupling;

/// <summary>
/// Plans a hierarchy's decoupling: per integrated circuit (references starting with 'U') one item
/// per supply pin as the advisor proposes, and per budget converter a bulk capacitor on the rail it
/// drives. An item is satisfied when a capacitor between its rail and ground is still unclaimed;
/// the per-IC items claim them first.
/// </summary>
public static class DecouplingPlanner
{
    public static DecouplingPlan Plan(Schematic root, PowerBudgetReport budget, IDecouplingAdvisor advisor)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(budget);
        ArgumentNullException.ThrowIfNull(advisor);
        var nets = SchematicNetGraph.BuildHierarchy(root).Nets.Values.ToList();
        var freeCaps = CapacitorsByRail(nets);

        var supplyPins = nets
            .Where(n => !PowerNetClassifier.IsGround(n.Name))
            .SelectMany(n => n.Pins.Select(p => (Pin: p, Net: n.Name)))
            .Where(p => p.Pin.LibPin.ElectricalType == PinElectricalType.PowerIn && p.Pin.Symbol.Reference.StartsWith('U'))
            .DistinctBy(p => (p.Pin.Symbol.Reference, p.Pin.PinNumber))
            .GroupBy(p => p.Pin.Symbol.Reference, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal);
        var perIc = new List<DecouplingItem>();
        foreach (var ic in supplyPins)
        {
            var pins = ic.OrderBy(p => p.Pin.PinNumber, StringComparer.Ordinal).ToList();
            var advice = advisor.Advise(pins[0].Pin.Symbol, pins.Count);
            for (int i = 0; i < pins.Count && i < advice.Capacitors.Count; i++)
            {
                string pinName = string.IsNullOrEmpty(pins[i].Pin.LibPin.Name) ? pins[i].Pin.PinNumber : pins[i].Pin.LibPin.Name;
                perIc.Add(new DecouplingItem(ic.Key, $"{advice.Capacitors[i]} at {pinName}", Claim(freeCaps, pins[i].Net)));
            }
        }

        var perRail = new List<DecouplingItem>();
        foreach (var converter in budget.Converters)
        {
            var outNet = nets.FirstOrDefault(n => !PowerNetClassifier.IsGround(n.Name) && n.Pins.Any(p =>
                p.Symbol.Reference == converter.Reference && p.LibPin.ElectricalType == PinElectricalType.PowerOut));
            if (outNet is null || perRail.Any(r => r.Target == outNet.Name))
            {
                continue;
            }

            string bulk = converter.OutputCurrentA > 1.0 ? "22uF" : "10uF";
            perRail.Add(new DecouplingItem(outNet.Name, $"{bulk} bulk on {outNet.Name}", Claim(freeCaps, outNet.Name)));
        }

        return new DecouplingPlan { PerIc = perIc, PerRail = perRail };
    }

    /// <summary>Two-pin capacitors (references starting with 'C') with one pin on a rail and the other on ground, counted per rail.</summary>
    private static Dictionary<string, int> CapacitorsByRail(List<SchNet> nets)
    {
        var netOf = nets.SelectMany(n => n.Pins.Select(p => (p.Symbol.Reference, p.PinNumber, Net: n.Name)))
            .Where(p => p.Reference.StartsWith('C'))
            .GroupBy(p => p.Reference, StringComparer.Ordinal);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var cap in netOf)
        {
            var capNets = cap.Select(p => p.Net).Distinct(StringComparer.Ordinal).ToList();
            if (capNets.Count == 2 && capNets.Count(PowerNetClassifier.IsGround) == 1)
            {
                string rail = capNets.First(n => !PowerNetClassifier.IsGround(n));
                counts[rail] = counts.GetValueOrDefault(rail) + 1;
            }
        }

        return counts;
    }

    private static bool Claim(Dictionary<string, int> freeCaps, string rail)
    {
        if (freeCaps.GetValueOrDefault(rail) == 0)
        {
            return false;
        }

        freeCaps[rail]--;
        return true;
    }
}
