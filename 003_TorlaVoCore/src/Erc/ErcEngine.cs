/*
 * Runs five electrical rules over a net graph built from one sheet or a sheet hierarchy. Check
 * first gathers raw findings: unconnected pins from the graph, driver conflicts and undriven power
 * inputs per net, then duplicate references and dangling labels per sheet. Settings are applied
 * only afterwards. Each finding takes an override or default severity, Ignore drops it, and
 * excluded findings stay in the result, marked.
 */
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Erc;

/// <summary>
/// Electrical rule check over the nets of <see cref="SchematicNetGraph"/>: unconnected pins,
/// outputs driving each other, undriven power inputs, duplicate references and dangling labels.
/// </summary>
public sealed class ErcEngine
{
    public const string PinNotConnected = "pin_not_connected";
    public const string PinToPin = "pin_to_pin";
    public const string PowerPinNotDriven = "power_pin_not_driven";
    public const string DuplicateReference = "duplicate_reference";
    public const string LabelDangling = "label_dangling";

    /// <summary>
    /// Every rule id Check can report needs an entry here, because the severity lookup indexes this
    /// dictionary directly when no override exists.
    /// </summary>
    static readonly Dictionary<string, ErcSeverity> Defaults = new(StringComparer.Ordinal)
    {
        [PinNotConnected] = ErcSeverity.Error,
        [PinToPin] = ErcSeverity.Error,
        [PowerPinNotDriven] = ErcSeverity.Error,
        [DuplicateReference] = ErcSeverity.Error,
        [LabelDangling] = ErcSeverity.Warning,
    };

    public static ErcEngine CreateDefault() => new();

    /// <summary>Checks one sheet on its own.</summary>
    public ErcResult Run(Schematic schematic, ErcSettings settings) =>
        Check(SchematicNetGraph.Build(schematic), [schematic], settings);

    /// <summary>Checks a sheet with its loaded child sheets, nets joined across the hierarchy.</summary>
    public ErcResult RunHierarchy(Schematic root, ErcSettings settings)
    {
        var graph = SchematicNetGraph.BuildHierarchy(root);
        var sheets = new List<Schematic> { root };
        // Adds each loaded child schematic once, breadth-first. Index s below goes to FragmentAt
        // and SheetOf, which read the graph's own occurrence list, so this order has to line up
        // with it.
        for (int i = 0; i < sheets.Count; i++)
            foreach (var box in sheets[i].Sheets)
                if (box.SubSchematic is { } child && !sheets.Contains(child)) sheets.Add(child);
        return Check(graph, sheets, settings);
    }

    ErcResult Check(SchematicNetGraph graph, List<Schematic> sheets, ErcSettings settings)
    {
        var found = new List<(string Rule, string Text, List<SchematicItem> Items, string Sheet)>();
        // An index past the graph's occurrence paths falls back to "root".
        string SheetOf(int index) => index < graph.OccurrencePaths.Count ? graph.OccurrencePaths[index] : "root";

        foreach (var pin in graph.UnconnectedPins)
        {
            // Pins typed NotConnected are meant to stay open, so they are not reported.
            if (pin.LibPin.ElectricalType == PinElectricalType.NotConnected) continue;
            found.Add((PinNotConnected, $"Pin {pin.PinNumber} ({pin.LibPin.Name}) of {pin.Symbol.Reference} is not connected",
                [pin.Symbol], SheetOf(pin.SheetIndex)));
        }

        foreach (var net in graph.Nets.Values)
        {
            var drivers = net.Pins.Where(p => p.LibPin.ElectricalType is PinElectricalType.Output or PinElectricalType.PowerOut).ToList();
            // Output and PowerOut pins both count as drivers. The items are the distinct symbols,
            // so two outputs on one symbol list that symbol once.
            if (drivers.Count > 1)
                found.Add((PinToPin, $"Outputs {string.Join(", ", drivers.Select(Describe))} drive net {net.Name} together",
                    drivers.Select(p => (SchematicItem)p.Symbol).Distinct().ToList(), SheetOf(drivers[0].SheetIndex)));
            var powerInputs = net.Pins.Where(p => p.LibPin.ElectricalType == PinElectricalType.PowerIn).ToList();
            // For example, a net with a PowerIn pin whose only driver is an Output pin is
            // reported. A net without power inputs never is.
            if (powerInputs.Count > 0 && drivers.All(p => p.LibPin.ElectricalType != PinElectricalType.PowerOut))
                found.Add((PowerPinNotDriven, $"Power input {Describe(powerInputs[0])} on net {net.Name} is not driven by any power output",
                    powerInputs.Select(p => (SchematicItem)p.Symbol).Distinct().ToList(), SheetOf(powerInputs[0].SheetIndex)));
        }

        // Keyed by reference and unit, so U1 unit 1 and U1 unit 2 are not duplicates. The
        // dictionary spans all sheets, so a clash across sheets is found.
        var references = new Dictionary<(string, int), SchSymbol>();
        for (int s = 0; s < sheets.Count; s++)
        {
            foreach (var symbol in sheets[s].Symbols)
            {
                var reference = symbol.Reference;
                // Skips references that are empty, start with '#', or end in '?' (such as "R?").
                if (reference.Length == 0 || reference.StartsWith('#') || reference.EndsWith('?')) continue;
                // Only the first holder is kept, so each later use pairs with that first symbol.
                if (references.TryGetValue((reference, symbol.Unit), out var first))
                    found.Add((DuplicateReference, $"Reference {reference} is used more than once", [first, symbol], SheetOf(s)));
                else
                    references[(reference, symbol.Unit)] = symbol;
            }
            foreach (var label in sheets[s].Labels.Cast<SchLabelBase>().Concat(sheets[s].GlobalLabels).Concat(sheets[s].HierarchicalLabels))
            {
                var fragment = graph.FragmentAt(s, label.Position);
                // Labels add points to fragments, so a label whose fragment has no wires or pins
                // is dangling. This includes two labels that meet only each other.
                if (fragment is null || (fragment.Wires.Count == 0 && fragment.Pins.Count == 0))
                    found.Add((LabelDangling, $"Label {label.Name} is not connected to anything", [label], SheetOf(s)));
            }
        }

        var violations = new List<ErcViolation>();
        foreach (var (rule, text, items, sheet) in found)
        {
            var severity = settings.SeverityOverrides.TryGetValue(rule, out var chosen) ? chosen : Defaults[rule];
            if (severity == ErcSeverity.Ignore) continue;
            // Item ids are sorted, so the id does not depend on the order of discovery and stays
            // stable for the same items across runs.
            var id = $"{rule}:{string.Join(",", items.Select(i => i.Id.ToString("N")).Order(StringComparer.Ordinal))}";
            violations.Add(new ErcViolation(id, rule, severity, text, items, sheet, settings.ExcludedViolationIds.Contains(id)));
        }
        return new ErcResult(violations);
    }

    static string Describe(SchNetPin pin) => $"{pin.Symbol.Reference}.{pin.PinNumber}";
}

/// <summary>One ERC finding: the rule, a description, the items involved and the sheet.</summary>
public sealed record ErcViolation(
    string ViolationId,
    string RuleId,
    ErcSeverity Severity,
    string Description,
    IReadOnlyList<SchematicItem> Items,
    string SheetPath,
    bool IsExcluded);

/// <summary>The findings of one ERC run; the counts leave out excluded findings.</summary>
public sealed record ErcResult(IReadOnlyList<ErcViolation> Violations)
{
    /// <summary>
    /// Excluded findings are left out of these counts, and Ignore findings never reach the list.
    /// </summary>
    public int ErrorCount => Violations.Count(v => !v.IsExcluded && v.Severity == ErcSeverity.Error);
    public int WarningCount => Violations.Count(v => !v.IsExcluded && v.Severity == ErcSeverity.Warning);
    public int ExcludedCount => Violations.Count(v => v.IsExcluded);
}
