using TorlaVo.AI.Ir.Intent;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>
/// The schematic engine's shared operations: the process-wide compatibility settings it captures
/// once per build, symbol loading from the project libraries, symbol fields, pin and body geometry
/// of a symbol placed at a pose, and the power-output rules.
/// </summary>
internal static partial class SchematicCompiler
{
    /// <summary>
    /// The process-global reconciled intent of the compatibility path. Builds never read it
    /// directly: they take a detached copy through <see cref="CaptureIntent"/>.
    /// </summary>
    internal static ReconciledIntent? Intent { get; set; }

    /// <summary>
    /// Pages tried, smallest first, when a flat sheet is fitted to its content. The flag is the
    /// portrait orientation.
    /// </summary>
    internal static IReadOnlyList<(string Paper, bool Portrait)> LegacyAutosizePages { get; } =
    [
        ("A4", false),
        ("A3", false),
        ("A2", false),
        ("A1", false),
        ("A0", false),
    ];

    /// <summary>
    /// Pages tried for synthesized designs: the same landscape ladder, after a portrait A4 for a
    /// narrow, tall sheet.
    /// </summary>
    internal static IReadOnlyList<(string Paper, bool Portrait)> SynthesizedAutosizePages { get; } =
    [
        ("A4", true),
        ("A4", false),
        ("A3", false),
        ("A2", false),
        ("A1", false),
        ("A0", false),
    ];

    /// <summary>A detached copy of the process-global intent, or null when none is set.</summary>
    internal static ReconciledIntent? CaptureIntent()
        => Intent is { } intent ? new ReconciledIntentSnapshot(intent).Value : null;

    /// <summary>
    /// The text policies the text passes see. No localization or transliteration policy is loaded
    /// by this program, so every flag reads false.
    /// </summary>
    internal static SchematicTextPostprocessSnapshot CaptureTextPostprocessPolicy()
        => new(
            LocalizationPolicyConfigurationLoaded: false,
            TransliterationPolicyConfigurationLoaded: false,
            LocalizationPolicyAvailable: false,
            TransliterationPolicyAvailable: false,
            LocalizationPolicyConfigured: false,
            TransliterationPolicyConfigured: false);

    /// <summary>Adds a field to a placed symbol, horizontal, at the given sheet position.</summary>
    internal static void AddField(SchSymbol symbol, string name, string value, Vector2L position, bool hidden)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        symbol.Fields.Add(new SchField
        {
            Name = name,
            Value = value ?? "",
            Position = position,
            Orientation = 0,
            IsHidden = hidden,
        });
    }

    /// <summary>
    /// The pins of a symbol's first unit and body style (with the common unit 0), one per pin
    /// number, in drawing order.
    /// </summary>
    internal static IEnumerable<LibSymbolPin> EnumeratePins(LibSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sub in symbol.SubSymbols)
        {
            if (sub.Unit > 1 || sub.BodyStyle > 1)
                continue;
            foreach (var pin in sub.Pins)
            {
                if (pin.Number.Length == 0 || seen.Add(pin.Number))
                    yield return pin;
            }
        }
    }

    /// <summary>
    /// A detached copy of a symbol definition under another library id; its units are renamed
    /// after the new symbol name, as KiCad names them.
    /// </summary>
    internal static LibSymbol CloneWithName(LibSymbol symbol, string libId)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentException.ThrowIfNullOrWhiteSpace(libId);
        var copy = KicadSchParser.ParseLibSymbolDefinition(KicadSchSerializer.SerializeLibSymbolDefinition(symbol));
        var oldShort = ShortName(symbol.Name);
        var newShort = ShortName(libId);
        copy.Name = libId;
        foreach (var sub in copy.SubSymbols)
        {
            if (sub.Name.StartsWith(oldShort + "_", StringComparison.Ordinal))
                sub.Name = newShort + sub.Name[oldShort.Length..];
        }
        return copy;
    }

    /// <summary>
    /// The nets that a power-output pin drives: such a rail needs no PWR_FLAG. Parts whose symbol
    /// did not load, and the PWR_FLAG parts themselves, add nothing.
    /// </summary>
    internal static HashSet<string> ComputePowerOutputNets(
        BoardDesign design, IReadOnlyDictionary<string, LibSymbol> loaded)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(loaded);
        var nets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (_, _, net) in PowerOutputPins(design, loaded))
            nets.Add(net);
        return nets;
    }

    /// <summary>The first part (in design order) whose power-output pin drives <paramref name="net"/>.</summary>
    internal static (string Ref, string Pin)? FindPowerOutputDriver(
        BoardDesign design, IReadOnlyDictionary<string, LibSymbol> loaded, string net)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(loaded);
        foreach (var (part, pin, pinNet) in PowerOutputPins(design, loaded))
        {
            if (string.Equals(pinNet, net, StringComparison.Ordinal))
                return (part.RefDes, pin.Number);
        }
        return null;
    }

    static IEnumerable<(DesignPart Part, LibSymbolPin Pin, string Net)> PowerOutputPins(
        BoardDesign design, IReadOnlyDictionary<string, LibSymbol> loaded)
    {
        // A PWR_FLAG's own pin is a power output; it flags a rail, it does not drive one.
        foreach (var part in design.Parts.Where(p => !IsPowerFlagPart(p)))
        {
            if (!loaded.TryGetValue(part.SymbolLibId, out var symbol))
                continue;
            var pins = EnumeratePins(symbol).ToList();
            foreach (var (key, net) in part.PinNets)
            {
                if (string.IsNullOrEmpty(net))
                    continue;
                if (FindPin(pins, key) is { ElectricalType: PinElectricalType.PowerOut } pin)
                    yield return (part, pin, net);
            }
        }
    }

    /// <summary>A design pin key names a pin by its name first, then by its number.</summary>
    internal static LibSymbolPin? FindPin(IReadOnlyList<LibSymbolPin> pins, string key)
        => pins.FirstOrDefault(p => p.Name.Equals(key, StringComparison.Ordinal) && p.Number.Length > 0)
           ?? pins.FirstOrDefault(p => p.Number.Equals(key, StringComparison.Ordinal));

    static string ShortName(string libId)
        => libId.IndexOf(':') is var colon and >= 0 ? libId[(colon + 1)..] : libId;
}
