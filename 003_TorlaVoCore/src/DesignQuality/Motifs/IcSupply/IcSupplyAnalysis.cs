using System.Collections.Immutable;

using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Import;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Motifs.IcSupply;

/// <summary>
/// Which ICs of a sheet take which supply rails, and which decoupling capacitors (one pin on the
/// rail, the other grounded) each of them owns: a capacitor belongs to the IC whose rail pin is
/// nearest, unless a non-IC part on the rail (a connector, a regulator) is nearer still, in which
/// case it is a source-side capacitor of the rail.
/// </summary>
internal sealed class IcSupplyAnalysis
{
    private IcSupplyAnalysis(IReadOnlyList<IcPart> ics, IReadOnlyList<SupplyCap> caps, IReadOnlyList<RailGroup> groups, IReadOnlyList<IcRail> rails)
    {
        Ics = ics;
        Caps = caps;
        Groups = groups;
        Rails = rails;
    }

    public IReadOnlyList<IcPart> Ics { get; }
    public IReadOnlyList<SupplyCap> Caps { get; }
    public IReadOnlyList<RailGroup> Groups { get; }

    /// <summary>One entry per IC and rail it takes, in IC reference then rail name order.</summary>
    public IReadOnlyList<IcRail> Rails { get; }

    /// <summary>An IC reference: "U…" or "IC…" followed by a digit (judged by the reference alone, so
    /// the pin count is given as the minimum an IC has).</summary>
    public static bool IsIcReference(string reference) =>
        SupportOwnershipClassification.IsIcOwnerRefDes(reference, 3);

    /// <exception cref="ArgumentNullException">An argument is null.</exception>
    public static IcSupplyAnalysis Build(Schematic sheet, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(context);
        Dictionary<string, SupplyNet> supplies = new(StringComparer.Ordinal);
        List<NetPinRef> pins = [];
        foreach (SchNet net in context.NetGraph.Nets.Values)
        {
            // Hierarchical names ("/sub/VCC") are classified by their last segment.
            string shortName = net.Name[(net.Name.LastIndexOf('/') + 1)..];
            bool ground = IcSupplyNames.IsGroundName(shortName);
            if (ground || IcSupplyNames.IsRailName(shortName))
                supplies[net.Name] = new SupplyNet([net.Name], net.Name, ground);
            pins.AddRange(net.Pins.Select(p => new NetPinRef(p.Symbol, p.PinNumber, p.LibPin.Name, p.WorldPosition, net.Name)));
        }

        // The units of one part share its reference, so a part's pins are gathered across units.
        // Power symbols ("#PWR…") are net names, not parts, and are left out.
        var byPart = pins.Where(p => !string.IsNullOrEmpty(p.Symbol.Reference) && !p.Symbol.Reference.StartsWith('#'))
            .GroupBy(p => p.Symbol.Reference, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        List<IcPart> ics = byPart
            .Where(g => SupportOwnershipClassification.IsIcOwnerRefDes(g.Key, g.Select(p => p.PinNumber).Distinct().Count()))
            .Select(g => new IcPart(g.First().Symbol, g.Key, g.First().Symbol.LibId, [.. g]))
            .ToList();
        List<SupplyCap> caps = [];
        foreach (var part in byPart.Where(g => g.Key.Length > 1 && g.Key[0] == 'C' && char.IsAsciiDigit(g.Key[1]) && g.Count() == 2))
        {
            SchSymbol symbol = part.First().Symbol;
            if (symbol.Dnp || IcSupplyNames.IsNotPopulatedValue(symbol.Value)) continue;
            NetPinRef? railPin = part.FirstOrDefault(p => supplies.TryGetValue(p.Net, out var s) && !s.IsGround);
            NetPinRef? groundPin = part.FirstOrDefault(p => supplies.TryGetValue(p.Net, out var s) && s.IsGround);
            if (railPin is null || groundPin is null) continue;
            decimal? picofarads = CapacitorValue.TryParseFarads(symbol.Value, out double farads) ? (decimal)(farads * 1e12) : null;
            caps.Add(new SupplyCap(symbol, part.Key, railPin, groundPin, supplies[railPin.Net], supplies[groundPin.Net], picofarads, symbol.Value));
        }

        // Every non-capacitor pin on a rail can own the capacitors next to it.
        List<CapOwner> owners = byPart.Where(g => !caps.Exists(c => c.Reference == g.Key))
            .SelectMany(g => g.Where(p => supplies.TryGetValue(p.Net, out var s) && !s.IsGround)
                .Select(p => new CapOwner(g.Key, p, ics.Exists(ic => ic.Reference == g.Key))))
            .ToList();
        Dictionary<SupplyCap, (CapOwner Owner, long Distance)> ownership = [];
        foreach (SupplyCap cap in caps)
        {
            var nearest = owners.Where(o => o.Pin.Net == cap.RailPin.Net)
                .Select(o => (Owner: o, Distance: (long)Math.Round(o.Pin.Position.DistanceTo(cap.RailPin.Position))))
                .OrderBy(o => o.Distance).ThenBy(o => o.Owner.Reference, StringComparer.Ordinal).ToList();
            if (nearest.Count > 0) ownership[cap] = nearest[0];
        }

        List<RailGroup> groups = [];
        List<IcRail> rails = [];
        foreach (IcPart ic in ics)
        {
            List<NetPinRef> groundPins = ic.Pins.Where(p => supplies.TryGetValue(p.Net, out var s) && s.IsGround).ToList();
            foreach (var railPins in ic.Pins.Where(p => supplies.TryGetValue(p.Net, out var s) && !s.IsGround)
                         .GroupBy(p => p.Net, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                SupplyNet rail = supplies[railPins.Key];
                List<SupplyCap> onRail = caps.Where(c => c.Rail == rail).ToList();
                RailGroup? group = groups.Find(g => g.Rail == rail);
                if (group is null)
                {
                    group = new RailGroup(rail, onRail, onRail.Where(c => ownership.TryGetValue(c, out var o) && !o.Owner.IsIc).ToList());
                    groups.Add(group);
                }

                // Nearest first: the first owned capacitor decides the IC's supply pin.
                List<OwnedCap> owned = onRail
                    .Where(c => ownership.TryGetValue(c, out var o) && o.Owner.Reference == ic.Reference)
                    .Select(c => new OwnedCap(c, ownership[c].Owner.Pin, ownership[c].Distance))
                    .OrderBy(c => c.DistanceIu).ThenBy(c => c.Cap.Reference, StringComparer.Ordinal).ToList();
                ImmutableArray<Guid> itemIds = [ic.Symbol.Id, .. owned.Select(c => c.Cap.Symbol.Id)];
                IcRail occurrence = new(ic, rail, group, [.. railPins], groundPins, owned, itemIds);
                group.Attach(occurrence);
                rails.Add(occurrence);
            }
        }

        return new IcSupplyAnalysis(ics, caps, groups, rails);
    }
}
