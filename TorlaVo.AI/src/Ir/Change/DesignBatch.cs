using System.Collections.Immutable;
using System.Runtime.InteropServices;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;
using Sym = TorlaVo.AI.Ir.Layout.LayoutNets;

namespace TorlaVo.AI.Ir.Change;

/// <summary>Turns a board design into a change batch: each part with a loaded symbol
/// becomes a new part, each pin with a bound net a connection, and each pin without one a
/// floating terminal.</summary>
public static class DesignBatch
{
    /// <summary>
    /// Parts whose symbol library id is not in the loaded map are skipped entirely, so they add no
    /// part, connection or floating terminal. Every new part gets the given occurrence path as its
    /// design id and no pose.
    /// </summary>
    public static ChangeBatch FromDesign(
        BoardDesign design,
        IReadOnlyDictionary<string, LibSymbol> loaded,
        string occurrencePath)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(loaded);
        var parts = new List<NewPart>();
        var links = new List<Connection>();
        var floating = new List<TerminalRef>();
        foreach (var part in design.Parts)
        {
            if (!loaded.TryGetValue(part.SymbolLibId, out var symbol)) continue;
            parts.Add(new NewPart(
                part.RefDes, part.Value, part.SymbolLibId, symbol,
                part.FootprintLibId, part.BlockInstance, Pose: null,
                TargetOccurrencePath: occurrencePath));
            var pins = VisiblePins(part.SymbolLibId, symbol);
            // A pin number with no bound net is declared as a floating terminal.
            var bound = Bind(pins, part.PinNets);
            // A multi-unit symbol can repeat a pin number across units, so each number yields one
            // terminal. The first bound pin with that number supplies its net.
            foreach (var number in pins.Select(p => p.Number).Distinct(StringComparer.Ordinal))
            {
                var name = pins.Where(p => p.Number == number && bound.ContainsKey(p))
                    .Select(p => bound[p]).FirstOrDefault();
                var terminal = TerminalRef.New(part.RefDes, number);
                if (name is null) floating.Add(terminal);
                else links.Add(new Connection(terminal, name, null));
            }
        }
        // The third and fifth arrays are always empty here. Callers rely on connections and
        // floating terminals alone.
        return new ChangeBatch(
            ImmutableCollectionsMarshal.AsImmutableArray(parts.ToArray()),
            ImmutableCollectionsMarshal.AsImmutableArray(links.ToArray()),
            ImmutableArray<TerminalRef>.Empty,
            ImmutableCollectionsMarshal.AsImmutableArray(floating.ToArray()),
            ImmutableArray<ChangeRelation>.Empty);
    }

    /// <summary>Returns null unless every part of <paramref name="before"/> is still in
    /// <paramref name="after"/> with the same symbol and the same pin nets. Otherwise returns
    /// the batch of added parts, whose connections to nets of the existing parts are wired
    /// to those parts' pins on the root sheet.</summary>
    public static ChangeBatch? Additions(
        BoardDesign before, BoardDesign after, ChangeSnapshot document,
        IReadOnlyDictionary<string, LibSymbol> loaded)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(document);
        // A reference designator may repeat; the first part carrying it is used.
        var existingParts = after.Parts
            .GroupBy(p => p.RefDes, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Any removed, re-symboled or rewired existing part returns null, because only pure
        // additions are expressed as a batch.
        foreach (var part in before.Parts)
        {
            if (!existingParts.TryGetValue(part.RefDes, out var sheet)
                || sheet.SymbolLibId != part.SymbolLibId
                || !SameNets(part.PinNets, sheet.PinNets))
                return null;
        }
        var existingNames = before.Parts.Select(p => p.RefDes).ToHashSet(StringComparer.Ordinal);
        var additions = new BoardDesign();
        additions.Parts.AddRange(after.Parts.Where(p => !existingNames.Contains(p.RefDes)));
        // The first occurrence is treated as the root sheet. Both new parts and anchors use its
        // path.
        var root = document.Occurrences[0];
        var batch = FromDesign(additions, loaded, root.Path);
        // Net names already drawn on the root sheet decide whether a rail or ground connection can
        // stay by name.
        var drawnNames = SchematicNetGraph.BuildOccurrences(document.Root, "root")
            .Nets.Values.Select(n => n.Name).ToHashSet(StringComparer.Ordinal);
        var anchors = Anchors(before, root);
        return batch with
        {
            Connections = ImmutableCollectionsMarshal.AsImmutableArray(batch.Connections.Select(c =>
            {
                var name = c.Net;
                // Nets with no existing pin, such as nets that only new parts share, keep their
                // name unchanged.
                if (name is null || !anchors.TryGetValue(name, out var anchor))
                    return c;
                // Rails and grounds the document already carries stay connected by name;
                // every other net is wired to a pin of an existing part.
                if (drawnNames.Contains(name) && (Sym.IsPositiveRail(name) || Sym.IsGround(name)))
                    return c;
                // Clearing the net and setting the other end turns a named connection into a
                // pin-to-pin wire to an existing part.
                return c with { Net = null, Other = anchor };
            }).ToArray())
        };
    }

    /// <summary>
    /// Compares ordinally in both directions: equal counts plus every key of a matching in b means
    /// the maps are equal.
    /// </summary>
    private static bool SameNets(Dictionary<string, string> a, Dictionary<string, string> b)
        => a.Count == b.Count && a.All(kv =>
            b.TryGetValue(kv.Key, out var other) && string.Equals(other, kv.Value, StringComparison.Ordinal));

    /// <summary>For each net, the first root-sheet pin of a pre-existing part bound to it.</summary>
    private static Dictionary<string, TerminalRef> Anchors(
        BoardDesign before, SheetOccurrence root)
    {
        var byNet = new Dictionary<string, TerminalRef>(StringComparer.Ordinal);
        // When several placed symbols share a reference, the first in sheet order is the one
        // anchored.
        var schematicByRef = root.Sheet.Symbols
            .GroupBy(s => DocumentPlanProjection.ReferenceIn(s, root.Path), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        foreach (var part in before.Parts)
        {
            // Parts not placed on the root sheet, or whose library definition the sheet lacks,
            // contribute no anchors.
            if (!schematicByRef.TryGetValue(part.RefDes, out var instance)
                || !root.Sheet.LibSymbols.TryGetValue(instance.LibId, out var definition))
                continue;
            // TryAdd keeps the first pin reached, so part order in before, then pin order, picks
            // the anchor.
            foreach (var (pin, net) in Bind(VisiblePins(instance.LibId, definition), part.PinNets))
                byNet.TryAdd(net, TerminalRef.Existing(
                    root.Path, instance.Id, part.RefDes, pin.Number));
        }
        return byNet;
    }

    /// <summary>Pins of every sub-symbol visible for unit 1 in body style 1.</summary>
    private static List<LibSymbolPin> VisiblePins(string libId, LibSymbol definition)
    {
        // The probe only selects which sub-symbols show for unit 1 and body style 1, so pins of
        // other units or body styles are never bound.
        var probe = new SchSymbol { LibId = libId, Unit = 1, BodyStyle = 1 };
        return definition.SubSymbols
            .Where(sub => TorlaVo.Core.Rendering.SchematicLibraryTextGeometry.IsSubSymbolVisible(probe, sub))
            .SelectMany(sub => sub.Pins).ToList();
    }

    /// <summary>Binds each pin-net key to every pin with that name or, when no pin has that
    /// name, to the first pin with that number. Pins that match no key stay unbound.</summary>
    internal static Dictionary<LibSymbolPin, string> Bind(
        List<LibSymbolPin> pins, Dictionary<string, string> pinNets)
    {
        var bound = new Dictionary<LibSymbolPin, string>(ReferenceEqualityComparer.Instance);
        foreach (var (key, net) in pinNets)
        {
            var byName = pins.Where(p => string.Equals(p.Name, key, StringComparison.Ordinal)).ToList();
            // A name match binds every pin with that name, for example all pins named GND. The
            // number fallback binds only one pin.
            var candidates = byName.Count > 0 ? byName
                : pins.Where(p => string.Equals(p.Number, key, StringComparison.Ordinal)).Take(1);
            // A pin already bound by an earlier key keeps its first net.
            foreach (var pin in candidates) bound.TryAdd(pin, net);
        }
        return bound;
    }
}
