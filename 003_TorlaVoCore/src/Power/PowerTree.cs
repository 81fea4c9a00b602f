using System.Globalization;
using System.Text.RegularExpressions;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.Core.Power.Requirements;

namespace TorlaVo.Core.Power;

/// <summary>
/// A design's power tree read from its nets: the input source rail, the converters between rails,
/// the rails, and the loads drawing from them with their current when one is known.
/// </summary>
public sealed class PowerTree
{
    public SourceNode Source { get; init; } = new(string.Empty, null);
    public List<ConverterNode> Converters { get; } = [];
    public List<RailNode> Rails { get; } = [];
    public List<LoadNode> Loads { get; } = [];
}

/// <summary>The rail the board takes its power from; its voltage when the net name states it.</summary>
public sealed record SourceNode(string Net, double? VoltageV);

/// <summary>A regulator between two rails.</summary>
public sealed record ConverterNode(string? Reference, ConverterKind Kind, string InNet, string OutNet);

/// <summary>A supply rail; its voltage when the net name states it.</summary>
public sealed record RailNode(string Net, double? VoltageV);

/// <summary>A part drawing from a rail; <see cref="CurrentA"/> is null until a real figure is known.</summary>
public sealed record LoadNode(string Reference, string RailNet, double? CurrentA, CurrentSource? Source, string? CurrentNote);

/// <summary>A load current in amperes and where it came from.</summary>
public sealed record CurrentReading(double Amps, CurrentSource Source, string? Note);

/// <summary>Finds a symbol's load current, or null when this source knows none.</summary>
public interface ICurrentLookup
{
    CurrentReading? Lookup(SchSymbol symbol);
}

/// <summary>
/// Reads the current a schematic author annotated on a symbol's field (e.g. <c>Current</c> =
/// <c>120mA</c>, <c>0.12A</c>, <c>1.5 A</c>; a bare number is amperes).
/// </summary>
public sealed partial class AnnotationCurrentLookup(string fieldName) : ICurrentLookup
{
    public CurrentReading? Lookup(SchSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var match = CurrentPattern().Match(symbol.GetFieldValue(fieldName).Trim());
        if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
        {
            return null;
        }

        double scale = match.Groups[2].Value.ToLowerInvariant() switch
        {
            "ma" => 1e-3,
            "ua" or "µa" => 1e-6,
            _ => 1,
        };
        double amps = value * scale;
        return double.IsFinite(amps) && amps >= 0 ? new CurrentReading(amps, CurrentSource.Annotation, null) : null;
    }

    [GeneratedRegex(@"^(\d+(?:\.\d+)?)\s*(mA|uA|µA|A)?$", RegexOptions.IgnoreCase)]
    private static partial Regex CurrentPattern();
}

/// <summary>
/// Per-family current estimates: a part whose library id or value names a known family gets that
/// family's typical supply current, tagged <see cref="CurrentSource.Estimated"/>.
/// </summary>
public sealed class FamilyCurrentHeuristics : ICurrentLookup
{
    public static FamilyCurrentHeuristics Default { get; } = new(
    [
        ("LED", 0.010, "indicator LED drive"),
        ("ESP32", 0.240, "Wi-Fi module transmitting"),
        ("ESP8266", 0.170, "Wi-Fi module transmitting"),
        ("RP2040", 0.025, "microcontroller active"),
        ("STM32", 0.050, "microcontroller active"),
        ("ATmega", 0.015, "microcontroller active"),
        ("ATtiny", 0.005, "microcontroller active"),
        ("CH340", 0.015, "USB-UART bridge active"),
        ("LM358", 0.001, "dual op-amp quiescent"),
    ]);

    private readonly IReadOnlyList<(string Family, double Amps, string Note)> _families;

    public FamilyCurrentHeuristics(IReadOnlyList<(string Family, double Amps, string Note)> families) => _families = families;

    public CurrentReading? Lookup(SchSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        foreach (var (family, amps, note) in _families)
        {
            if (symbol.LibId.Contains(family, StringComparison.OrdinalIgnoreCase) || symbol.Value.Contains(family, StringComparison.OrdinalIgnoreCase))
            {
                return new CurrentReading(amps, CurrentSource.Estimated, $"{family} family estimate: {note}");
            }
        }

        return null;
    }
}

/// <summary>
/// The estimator chain: the author's <c>Current</c> annotation wins, then the family heuristics,
/// then an optional further tier, then the datasheet tier; a load none of them knows stays unknown.
/// </summary>
public sealed class ChainedCurrentLookup : ICurrentLookup
{
    private readonly ICurrentLookup _annotation = new AnnotationCurrentLookup("Current");
    private readonly FamilyCurrentHeuristics? _heuristics;
    private readonly ICurrentLookup? _middle;
    private readonly DatasheetCurrentTier? _datasheet;

    public ChainedCurrentLookup(FamilyCurrentHeuristics? heuristics, ICurrentLookup? middle, DatasheetCurrentTier? datasheet)
    {
        _heuristics = heuristics;
        _middle = middle;
        _datasheet = datasheet;
    }

    public static ChainedCurrentLookup CreateDefault() => new(FamilyCurrentHeuristics.Default, null, null);

    public CurrentReading? Lookup(SchSymbol symbol) =>
        _annotation.Lookup(symbol)
        ?? _heuristics?.Lookup(symbol)
        ?? _middle?.Lookup(symbol)
        ?? (_datasheet?.Invoke(symbol) is { } reading ? new CurrentReading(reading.Amps, CurrentSource.Datasheet, reading.Note) : null);
}

/// <summary>
/// Reads the power tree from a design's nets. Rails are the positive supply nets and every net a
/// regulator feeds from. A converter is a part with a power input on one rail and a power output
/// on another: a boost when its output is above its input, a buck when it has a switch-node pin
/// (SW, LX), else a linear regulator. The source is the highest-voltage rail no converter
/// produces, preferring one a converter feeds from. A load is any other part with a power input on
/// a rail (power symbols, whose references start with '#', are not parts), on its highest rail.
/// </summary>
public static partial class PowerTreeBuilder
{
    /// <summary>The power tree of a whole hierarchy, read from the nets of all its sheets.</summary>
    public static PowerTree Build(Schematic root, ICurrentLookup lookup) =>
        Build(SchematicNetGraph.BuildHierarchy(root).Nets.Values, lookup);

    public static PowerTree Build(IEnumerable<SchNet> nets, ICurrentLookup lookup)
    {
        ArgumentNullException.ThrowIfNull(nets);
        ArgumentNullException.ThrowIfNull(lookup);
        var netList = nets.ToList();
        var pinsByRef = new Dictionary<string, List<(SchNetPin Pin, string Net)>>(StringComparer.Ordinal);
        foreach (var net in netList)
        {
            foreach (var pin in net.Pins)
            {
                string reference = pin.Symbol.Reference;
                if (string.IsNullOrEmpty(reference) || reference.StartsWith('#'))
                {
                    continue;
                }

                if (!pinsByRef.TryGetValue(reference, out var list))
                {
                    pinsByRef[reference] = list = [];
                }

                list.Add((pin, net.Name));
            }
        }

        var converters = new List<ConverterNode>();
        foreach (var (reference, pins) in pinsByRef.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var inNet = pins.Where(p => p.Pin.LibPin.ElectricalType == PinElectricalType.PowerIn && !PowerNetClassifier.IsGround(p.Net)).Select(p => p.Net).FirstOrDefault();
            var outNet = pins.Where(p => p.Pin.LibPin.ElectricalType == PinElectricalType.PowerOut && !PowerNetClassifier.IsGround(p.Net)).Select(p => p.Net).FirstOrDefault();
            if (inNet is null || outNet is null || inNet == outNet)
            {
                continue;
            }

            double? vin = RailVoltage(inNet), vout = RailVoltage(outNet);
            var kind = vin is { } i && vout is { } o && o > i
                ? ConverterKind.Boost
                : pins.Any(p => p.Pin.LibPin.Name is "SW" or "LX") ? ConverterKind.Buck : ConverterKind.Ldo;
            converters.Add(new ConverterNode(reference, kind, inNet, outNet));
        }

        var railNets = netList.Select(n => n.Name).Where(PowerNetClassifier.IsPositiveRail)
            .Concat(converters.SelectMany(c => new[] { c.InNet, c.OutNet }))
            .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        var produced = converters.Select(c => c.OutNet).ToHashSet(StringComparer.Ordinal);
        var fed = converters.Select(c => c.InNet).ToHashSet(StringComparer.Ordinal);
        string? sourceNet = railNets.Where(n => !produced.Contains(n))
            .OrderByDescending(n => fed.Contains(n)).ThenByDescending(n => RailVoltage(n) ?? 0).ThenBy(n => n, StringComparer.Ordinal)
            .FirstOrDefault();

        var tree = new PowerTree { Source = new SourceNode(sourceNet ?? string.Empty, sourceNet is null ? null : RailVoltage(sourceNet)) };
        tree.Converters.AddRange(converters);
        tree.Rails.AddRange(railNets.Select(n => new RailNode(n, RailVoltage(n))));
        var converterRefs = converters.Select(c => c.Reference).ToHashSet(StringComparer.Ordinal);
        foreach (var (reference, pins) in pinsByRef.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (converterRefs.Contains(reference))
            {
                continue;
            }

            var rail = pins.Where(p => p.Pin.LibPin.ElectricalType == PinElectricalType.PowerIn && railNets.Contains(p.Net))
                .Select(p => p.Net).OrderByDescending(n => RailVoltage(n) ?? 0).ThenBy(n => n, StringComparer.Ordinal).FirstOrDefault();
            if (rail is null)
            {
                continue;
            }

            var reading = lookup.Lookup(pins[0].Pin.Symbol);
            tree.Loads.Add(new LoadNode(reference, rail, reading?.Amps, reading?.Source, reading?.Note));
        }

        return tree;
    }

    /// <summary>The volts a rail name states (+3V3 = 3.3, +5V = 5, +1.8V = 1.8, 12V0 = 12), or null.</summary>
    public static double? RailVoltage(string net)
    {
        string leaf = net[(net.LastIndexOf('/') + 1)..];
        var match = VoltagePattern().Match(leaf);
        if (!match.Success)
        {
            return null;
        }

        string text = match.Groups[1].Value + (match.Groups[2].Success ? "." + match.Groups[2].Value : string.Empty);
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double volts) ? volts : null;
    }

    [GeneratedRegex(@"^\+?(\d+(?:\.\d+)?)V(\d+)?(?:$|[_-])", RegexOptions.IgnoreCase)]
    private static partial Regex VoltagePattern();
}
