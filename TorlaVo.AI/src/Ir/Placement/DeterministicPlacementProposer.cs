namespace TorlaVo.AI.Ir.Placement;

using System.Collections.Immutable;
using TorlaVo.Core.DesignQuality.Rules;

/// <summary>
/// The deterministic placement planning stage: classifies a normalized <see cref="CircuitView"/>
/// into <see cref="PlacementRelations"/>.
///
/// It recognizes the design classes that must sit with the circuit that uses them: crystals with
/// their load caps, decoupling capacitors on the rail they support, pull and bias resistors, series
/// terminations, and LED limiters. Each rule matches a part by what its pins are wired to and by its
/// ref-designator class, not by a component name or a fixed ref designator.
///
/// A part that no rule matches gets no relation.
/// </summary>
public static class DeterministicPlacementProposer
{
    // At or above this a capacitor counts as bulk: it takes the rail's first pin and does not use up
    // one of the pins the ceramic decoupling capacitors take in turn.
    private const double BulkFarads = 1e-6;

    public static PlacementRelations Propose(CircuitView view)
    {
        ArgumentNullException.ThrowIfNull(view);

        var edges = new List<AttachRelation>();
        var taken = new HashSet<string>(StringComparer.Ordinal);

        // Crystals run first so that their load capacitors, which also sit between a net and
        // ground, are claimed before Decoupling can take them.
        Crystals(view, edges, taken);
        Decoupling(view, edges, taken);

        // LED limiters before series terminations: on a net shared by an IC output and an LED the
        // limiter belongs to the LED, not to the IC as a series part, and LedAndLimiter claims it.
        foreach (var part in view.Parts.Where(p => !taken.Contains(p.Reference) && IsTwoPinPassive(p))
                                       .Where(p => LedAndLimiter(view, p, edges, taken) || Pull(view, p, edges) || Series(view, p, edges))
                                       .Select(p => p.Reference).ToList())
        {
            taken.Add(part);
        }

        // Only attach relations are produced; the other two collections are always empty.
        return new PlacementRelations([.. edges], [], []);
    }

    // A crystal whose two pins each reach the same single IC anchors to that IC on both pins. Its load
    // capacitors are the two-pin capacitors with one pin on a crystal net and one on ground; each
    // anchors to the crystal on the pin it shares.
    private static void Crystals(CircuitView view, List<AttachRelation> edges, HashSet<string> taken)
    {
        foreach (var crystal in view.Parts.Where(PlacementRelationGraph.IsCrystal))
        {
            var ends = crystal.Pins.Select(p => SoleIcPin(view, p.Net)).ToList();
            // The crystal must have exactly two pins, each on a net with exactly one IC pin, and
            // both must be the same IC. Otherwise the crystal and its load capacitors stay
            // unclaimed, and Decoupling may then pick up those capacitors.
            if (ends.Count != 2 || ends.Any(e => e is null) || ends[0]!.Value.Item1.Reference != ends[1]!.Value.Item1.Reference)
            {
                continue;
            }

            edges.Add(new(crystal.Reference, ends[0]!.Value.Item1.Reference, [ends[0]!.Value.Item2.Number, ends[1]!.Value.Item2.Number], AttachSide.Auto, ObligationClass.CrystalToIc));
            taken.Add(crystal.Reference);

            foreach (var pin in crystal.Pins)
            {
                // The list is built before the loop so that a capacitor taken on the first crystal
                // pin is skipped on the second. Each load capacitor is then attached only once.
                foreach (var capacitor in view.PinsOn(pin.Net).Select(x => x.Part)
                    .Where(c => c.Reference != crystal.Reference && IsCapacitor(c) && c.Pins.Length == 2
                        && !taken.Contains(c.Reference) && c.Pins.Any(p => p.Net is { } n && TorlaVo.AI.Ir.Layout.LayoutNets.IsGround(n)))
                    .Select(c => c.Reference).ToList())
                {
                    edges.Add(new(capacitor, crystal.Reference, [pin.Number], AttachSide.Auto, ObligationClass.LoadCapToCrystal));
                    taken.Add(capacitor);
                }
            }
        }
    }

    // A decoupling capacitor has a pin on a positive supply rail and one on ground. The capacitors are
    // taken smallest first, with the reference as the final tiebreaker so the ordering is total.
    private static void Decoupling(CircuitView view, List<AttachRelation> edges, HashSet<string> taken)
    {
        var slot = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var (part, rail) in view.Parts.Where(c => !taken.Contains(c.Reference) && IsCapacitor(c) && c.Pins.Length == 2)
                                              .Select(c => (Part: c, Rail: c.Pins.Select(p => p.Net).FirstOrDefault(n => n is not null && TorlaVo.AI.Ir.Layout.LayoutNets.IsPositiveRail(n!))))
                                              .Where(x => x.Rail is not null && x.Part.Pins.Any(p => p.Net is { } n && TorlaVo.AI.Ir.Layout.LayoutNets.IsGround(n)))
                                              .OrderBy(x => Farads(x.Part.Value))
                                              .ThenBy(x => x.Part.Reference, StringComparer.Ordinal))
        {
            // The rail must reach exactly one IC. Each ceramic capacitor takes the next of that IC's
            // pins on the rail in turn; a bulk capacitor takes the first.
            var consumers = view.PinsOn(rail).Select(x => x.Part).Where(IsIc).DistinctBy(p => p.Reference).ToList();
            if (consumers.Count != 1)
            {
                continue;
            }

            var pins = consumers[0].Pins.Where(p => string.Equals(p.Net, rail, StringComparison.Ordinal)).Select(p => p.Number).ToList();
            var key = $"{consumers[0].Reference}|{rail}";
            // Only a ceramic capacitor advances the per IC and rail counter; a bulk capacitor
            // reads and leaves it alone, always taking index 0. With two supply pins, three 100n
            // capacitors get pins 0, 1 and 0, and a 10u capacitor gets pin 0.
            var index = Farads(part.Value) < BulkFarads ? slot.GetValueOrDefault(key) : 0;
            slot[key] = Farads(part.Value) < BulkFarads ? index + 1 : slot.GetValueOrDefault(key);
            // The modulo wraps once there are more ceramic capacitors than supply pins. The rail
            // came from one of the IC's own pins, so the list is never empty.
            edges.Add(new(part.Reference, consumers[0].Reference, [pins[index % pins.Count]], AttachSide.Auto, ObligationClass.DecouplingToSupplyPin));
            taken.Add(part.Reference);
        }
    }

    private static bool LedAndLimiter(CircuitView view, CircuitPart resistor, List<AttachRelation> edges, HashSet<string> taken)
    {
        if (!IsResistor(resistor))
        {
            return false;
        }

        // The first side with an IC pin on one end and an LED on the other wins. The resistor
        // attaches to the IC pin, and the LED attaches to the resistor pin it shares.
        foreach (var (resistorPin, ledSide) in Sides(resistor))
        {
            var ic = SoleIcPin(view, resistorPin.Net);
            // An LED already claimed by an earlier resistor is skipped, so it never gets two
            // limiters.
            var led = ledSide.Net is null ? null : view.PinsOn(ledSide.Net).Select(x => x.Part)
                .FirstOrDefault(p => p.Reference != resistor.Reference && IsLed(p) && !taken.Contains(p.Reference));
            if (ic is null || led is null)
            {
                continue;
            }

            edges.Add(new AttachRelation(resistor.Reference, ic.Value.Part.Reference, [ic.Value.Pin.Number], AttachSide.Auto, ObligationClass.LimiterToIcPin));
            edges.Add(new AttachRelation(led.Reference, resistor.Reference, [ledSide.Number], AttachSide.Auto, ObligationClass.LedToLimiter));
            taken.Add(led.Reference);
            return true;
        }

        return false;
    }

    private static bool Pull(CircuitView view, CircuitPart resistor, List<AttachRelation> edges)
    {
        if (!IsResistor(resistor))
        {
            return false;
        }

        foreach (var (inline, rail) in Sides(resistor))
        {
            // The rail side may be either a positive rail or ground, so pull-ups and pull-downs
            // both match. The inline net must not be a supply.
            if (inline.Net is not { } net || rail.Net is null || !IsSupply(rail.Net) || IsSupply(net))
            {
                continue;
            }

            if (SoleIcPin(view, net) is { } ic)
            {
                edges.Add(new AttachRelation(resistor.Reference, ic.Part.Reference, [ic.Pin.Number], AttachSide.Auto, ObligationClass.PullToIcPin));
                return true;
            }

            var tied = view.PinsOn(net).Where(x => IsTransistor(x.Part)).ToArray();
            // A transistor only qualifies through a positive rail and a single transistor pin on
            // the net. A resistor from that net to ground is not paired with a transistor.
            if (TorlaVo.AI.Ir.Layout.LayoutNets.IsPositiveRail(rail.Net) && tied.Length == 1)
            {
                edges.Add(new AttachRelation(resistor.Reference, tied[0].Part.Reference, [tied[0].Pin.Number], AttachSide.Auto, ObligationClass.PullToTransistorPin));
                return true;
            }
        }

        return false;
    }

    private static bool Series(CircuitView view, CircuitPart part, List<AttachRelation> edges)
    {
        foreach (var (inline, outer) in Sides(part))
        {
            if (inline.Net is not { } net || outer.Net is not { } driver || IsSupply(net) || IsSupply(driver))
            {
                continue;
            }

            if (SoleIcPin(view, net) is { } ic)
            {
                var loads = view.PinsOn(driver).Select(x => x.Part).Where(p => p.Reference != part.Reference).ToList();
                // The far net must carry no IC and at least one part that is not a connector. That
                // part may be the IC itself on another pin. A resistor running from an IC pin to
                // another IC, or only to a connector, is not a series termination.
                if (!loads.Any(IsIc) && loads.Any(p => !p.IsConnector))
                {
                    edges.Add(new AttachRelation(part.Reference, ic.Part.Reference, [ic.Pin.Number], AttachSide.Auto, ObligationClass.SeriesToIcPin));
                    return true;
                }
            }
        }

        return false;
    }

    // A part's two ordered sides: its first pin inline, its second pin outboard, then the reverse.
    private static IEnumerable<(CircuitPin Inline, CircuitPin Outer)> Sides(CircuitPart part)
    {
        // Callers pass only parts with exactly two pins, so indexes 0 and 1 always exist.
        yield return (part.Pins[0], part.Pins[1]);
        yield return (part.Pins[1], part.Pins[0]);
    }

    // The net's integrated-circuit pin, provided exactly one IC pin sits on it. A rail or ground
    // reference never yields one.
    private static (CircuitPart Part, CircuitPin Pin)? SoleIcPin(CircuitView view, string? net)
    {
        // Rails and ground are excluded, so a part bridging to a supply never anchors through its
        // supply pin.
        if (net is null || IsSupply(net))
        {
            return null;
        }

        var ics = view.PinsOn(net).Where(x => IsIc(x.Part)).ToArray();
        return ics.Length == 1 ? ics[0] : null;
    }

    private static bool IsSupply(string net) => TorlaVo.AI.Ir.Layout.LayoutNets.IsPositiveRail(net) || TorlaVo.AI.Ir.Layout.LayoutNets.IsGround(net);
    private static bool IsIc(CircuitPart part) => SupportOwnershipClassification.IsIcOwnerRefDes(part.Reference, part.Pins.Length);
    private static bool IsTransistor(CircuitPart part) => SupportOwnershipClassification.IsTransistorSemanticOwner(part.Reference, part.LibId, part.Pins.Length);
    private static bool IsTwoPinPassive(CircuitPart part) => part.Pins.Length == 2 && !part.IsConnector && !part.IsPowerFlag;

    // A design class is the ref-designator prefix followed by a digit.
    private static bool IsResistor(CircuitPart part) => RefPrefix(part.Reference, "R") && part.Pins.Length == 2;
    private static bool IsCapacitor(CircuitPart part) => RefPrefix(part.Reference, "C");
    private static bool IsLed(CircuitPart part) => part.Pins.Length == 2 && RefPrefix(part.Reference, "D") && part.LibId.Contains("LED", StringComparison.OrdinalIgnoreCase);
    private static bool RefPrefix(string reference, string prefix) => reference.StartsWith(prefix, StringComparison.Ordinal) && reference.Length > prefix.Length && char.IsDigit(reference[prefix.Length]);

    // Farads from a value such as "100n" or "4.7uF". Unparsable sorts last, which on a rail means a
    // bulk capacitor, not close decoupling.
    internal static double Farads(string value)
    {
        // Stripping every F, in either case, leaves "4.7uF" as "4.7u". A 'µ' becomes 'u', so 4.7µF
        // reads as 4.7e-6.
        var text = value.Trim().Replace("F", string.Empty, StringComparison.OrdinalIgnoreCase).Replace('µ', 'u');
        var split = text.TakeWhile(c => char.IsDigit(c) || c == '.').Count();
        if (split == 0 || !double.TryParse(text[..split], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var magnitude))
        {
            // double.MaxValue is never below BulkFarads, so an unparsable value is treated as bulk
            // and always takes the rail's first pin.
            return double.MaxValue;
        }

        // A unit suffix takes only its first character, and no suffix means plain farads. "2.2m"
        // gives 2.2e-3, while "22" gives 22 and so sorts as bulk.
        return (split < text.Length ? text[split] : ' ') switch
        {
            'p' => magnitude * 1e-12,
            'n' => magnitude * 1e-9,
            'u' => magnitude * BulkFarads,
            'm' => magnitude * 1e-3,
            _ => magnitude,
        };
    }
}
