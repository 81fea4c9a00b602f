/*
 * Builds a read-only list of circuit parts, each with its pins and the net on each pin. The list
 * comes either from a board design plus loaded library symbols, or from an existing sheet
 * occurrence plus the new parts of a change batch. Both factories keep only the unit-one pins of
 * each symbol and turn no-connect nets into null. They also drop repeated pin numbers and sort the
 * pins before passing the list to the constructor, which indexes it by reference.
 */
using System.Collections.Immutable;
using TorlaVo.AI.Ir.Change;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Rendering;

namespace TorlaVo.AI.Ir.Placement;

public sealed class CircuitView
{
    public CircuitView(IEnumerable<CircuitPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        Parts = [.. parts];
        // If two parts share a reference, the dictionary keeps the first one in list order. Parts
        // still holds every one of them.
        ByReference = Parts.GroupBy(p => p.Reference, StringComparer.Ordinal).ToImmutableDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
    }

    public ImmutableArray<CircuitPart> Parts { get; }

    public ImmutableDictionary<string, CircuitPart> ByReference { get; }

    /// <summary>
    /// Each call scans every pin on every part. string.Equals treats two nulls as equal, so passing
    /// null returns the pins that have no usable net.
    /// </summary>
    public IEnumerable<(CircuitPart Part, CircuitPin Pin)> PinsOn(string net) =>
        Parts.SelectMany(part => part.Pins.Where(pin => string.Equals(pin.Net, net, StringComparison.Ordinal)).Select(pin => (part, pin)));

    public static CircuitView FromDesign(BoardDesign design, IReadOnlyDictionary<string, LibSymbol> loaded)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(loaded);
        List<CircuitPart> parts = [];
        foreach (DesignPart part in design.Parts)
        {
            // A part whose symbol is not in the loaded map is skipped, so it is missing from the
            // view rather than causing an error.
            if (!loaded.TryGetValue(part.SymbolLibId, out LibSymbol? definition)) continue;
            List<LibSymbolPin> unit = UnitOnePins(part.SymbolLibId, definition);
            Dictionary<LibSymbolPin, string> bound = DesignBatch.Bind(unit, part.PinNets);
            parts.Add(new CircuitPart(
                part.RefDes, part.SymbolLibId, part.Value, part.BlockInstance,
                DecouplingCapOwnership.IsConnectorPart(part),
                IsPowerFlagId(part.SymbolLibId),
                part.IsAnchorConnector, PlanAddressed: true,
                Distinct(unit.Select(p => new CircuitPin(
                    p.Number, p.Name, bound.TryGetValue(p, out string? net) ? UsableNet(net) : null)))));
        }
        return new CircuitView(parts);
    }

    public static CircuitView FromDocument(ChangeSnapshot snapshot, SheetOccurrence occurrence, ChangeBatch batch)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(occurrence);
        ArgumentNullException.ThrowIfNull(batch);
        DocumentPlanProjection projection = DocumentPlanProjection.Build(snapshot, occurrence, []);
        BatchNets nets = BatchNets.Resolve(snapshot, occurrence, projection.PinNets, batch);
        Schematic sheet = occurrence.Sheet;
        List<CircuitPart> parts = [];
        // Power symbols are left out. Symbols that share a reference, such as the units of one
        // part, are merged into a single part. The first symbol in the group supplies the library
        // id and value.
        foreach (IGrouping<string, SchSymbol> group in sheet.Symbols
                     .Where(s => !DocumentPlanProjection.IsPowerSymbol(sheet, s))
                     .GroupBy(s => DocumentPlanProjection.ReferenceIn(s, occurrence.Path), StringComparer.Ordinal))
        {
            SchSymbol anchor = group.First();
            IEnumerable<CircuitPin> pins = group.SelectMany(symbol => DocumentPinGeometry.Pins(sheet, symbol)
                .Select(p => new CircuitPin(p.Number, p.Name,
                    UsableNet(nets.OfExisting(symbol.Id, p.Number)
                              ?? (projection.PinNets.TryGetValue(p.World, out string? net) ? net : null)))));
            parts.Add(new CircuitPart(
                group.Key, anchor.LibId, anchor.Value, "existing:" + group.Key,
                IsConnectorId(anchor.LibId, group.Key), IsPowerFlagId(anchor.LibId),
                IsAnchorConnector: false, PlanAddressed: false, Distinct(pins)));
        }
        foreach (NewPart part in batch.NewParts)
        {
            // The probe has Unit and BodyStyle set to 1, so only sub-symbols visible for that unit
            // and body style contribute pins, the same rule UnitOnePins applies.
            SchSymbol probe = new() { LibId = part.LibIdAsWritten, Unit = 1, BodyStyle = 1 };
            IEnumerable<CircuitPin> pins = part.Definition.SubSymbols
                .Where(sub => SchematicLibraryTextGeometry.IsSubSymbolVisible(probe, sub))
                .SelectMany(sub => sub.Pins)
                .Select(p => new CircuitPin(p.Number, p.Name, UsableNet(nets.OfNew(part.Reference, p.Number))));
            parts.Add(new CircuitPart(
                part.Reference, part.LibIdAsWritten, part.Value, part.BlockId ?? part.Reference,
                IsConnectorId(part.LibIdAsWritten, part.Reference), IsPowerFlagId(part.LibIdAsWritten),
                IsAnchorConnector: false, PlanAddressed: true, Distinct(pins)));
        }
        return new CircuitView(parts);
    }

    private static List<LibSymbolPin> UnitOnePins(string libId, LibSymbol definition)
    {
        SchSymbol probe = new() { LibId = libId, Unit = 1, BodyStyle = 1 };
        return [.. definition.SubSymbols
            .Where(sub => SchematicLibraryTextGeometry.IsSubSymbolVisible(probe, sub))
            .SelectMany(sub => sub.Pins)];
    }

    /// <summary>
    /// When a pin number repeats, the first pin is kept, so its name and net win over later ones.
    /// </summary>
    private static ImmutableArray<CircuitPin> Distinct(IEnumerable<CircuitPin> pins) =>
        [.. pins.GroupBy(p => p.Number, StringComparer.Ordinal).Select(g => g.First()).Order(PinOrder.Instance)];

    private static string? UsableNet(string? net) =>
        net is null || LayoutNets.IsNoConnect(net) ? null : net;

    private static bool IsPowerFlagId(string libId) => libId.EndsWith("PWR_FLAG", StringComparison.Ordinal);

    private static bool IsConnectorId(string libId, string reference)
    {
        // For "Connector_Generic:Conn_01x02" the entry becomes "Conn_01x02", which matches.
        // Reference "J3" matches by its second digit, while "JP1" fails that test.
        string entry = libId.Contains(':', StringComparison.Ordinal) ? libId[(libId.IndexOf(':', StringComparison.Ordinal) + 1)..] : libId;
        return entry.StartsWith("Conn", StringComparison.OrdinalIgnoreCase)
               || libId.StartsWith("Connector", StringComparison.Ordinal)
               || (reference.StartsWith('J') && reference.Length > 1 && char.IsDigit(reference[1]));
    }

    private sealed class PinOrder : IComparer<CircuitPin>
    {
        public static readonly PinOrder Instance = new();

        public int Compare(CircuitPin? x, CircuitPin? y)
        {
            if (x is null) return y is null ? 0 : -1;
            if (y is null) return 1;
            // Numeric pins compare by value, so "2" sorts before "10". If either number is not an
            // integer, the comparison is ordinal, so "2" sorts before "A1".
            return int.TryParse(x.Number, out int xNumber) && int.TryParse(y.Number, out int yNumber)
                ? xNumber.CompareTo(yNumber)
                : string.CompareOrdinal(x.Number, y.Number);
        }
    }
}
