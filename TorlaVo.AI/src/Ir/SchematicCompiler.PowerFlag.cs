using System.Globalization;
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

internal static partial class SchematicCompiler
{
    /// <summary>Two grid steps: the stub from a fallback flag's pin to its rail's power symbol.</summary>
    private const long PowerFlagStub = 2 * 25_400;

    /// <summary>
    /// Draws a PWR_FLAG that has no rail anchor to sit on: the flag symbol at
    /// <paramref name="origin"/>, and its pin tied to its rail (the flag's first pin net, GND when it
    /// names none) by the rail's power symbol two grid steps to the right when <paramref name="libs"/>
    /// or the sheet holds <c>power:NET</c> and <paramref name="forceLabel"/> is off, else by a local
    /// net label on the pin (which the caller may rescope). The flag's symbol definition must be
    /// embedded in the sheet or given in <paramref name="libs"/>; without it nothing is drawn and a
    /// warning says so.
    /// </summary>
    internal static void DrawPowerFlag(
        Schematic schematic,
        DesignPart flag,
        Vector2L origin,
        string flagLibId,
        IReadOnlyDictionary<string, LibSymbol> libs,
        string rootOccurrencePath,
        string projectName,
        ICollection<string> warnings,
        bool forceLabel,
        SchematicUuidSession uuids)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(flag);
        ArgumentNullException.ThrowIfNull(libs);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(uuids);
        var net = flag.PinNets.Values.FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? "GND";
        if (Definition(schematic, libs, flagLibId) is not { } flagDefinition)
        {
            warnings.Add($"PWR_FLAG {flag.RefDes}: symbol '{flagLibId}' did not load; rail '{net}' left undriven.");
            return;
        }

        var flagPart = new DesignPart { RefDes = flag.RefDes, Value = flag.Value, SymbolLibId = flagLibId, FootprintLibId = flag.FootprintLibId, BlockInstance = flag.BlockInstance };
        var flagSymbol = PartRealizer.Realize(schematic, flagPart, flagDefinition, origin, 0, MirrorDirection.None,
            rootOccurrencePath, projectName, uuids);
        var pin = SchematicGeometry.Build(schematic).Pins(flagSymbol).Select(p => p.World).DefaultIfEmpty(origin).First();

        var powerLibId = "power:" + net;
        if (!forceLabel && Definition(schematic, libs, powerLibId) is { } powerDefinition)
        {
            var at = pin + new Vector2L(PowerFlagStub, 0);
            var reference = "#PWR" + NextPowerFlagNumber(schematic).ToString("000", CultureInfo.InvariantCulture);
            var powerPart = new DesignPart { RefDes = reference, Value = net, SymbolLibId = powerLibId, FootprintLibId = string.Empty, BlockInstance = flag.BlockInstance };
            PartRealizer.Realize(schematic, powerPart, powerDefinition, at, 0, MirrorDirection.None,
                rootOccurrencePath, projectName, uuids);
            schematic.Wires.Add(new SchWire { Id = uuids.Next("power-flag.wire"), HasExplicitUuid = true, Start = pin, End = at });
            return;
        }

        schematic.Labels.Add(new SchLabel
        {
            Id = uuids.Next("power-flag.label"), HasExplicitUuid = true,
            Name = net, Position = pin, Orientation = 0, JustifyH = TextJustifyH.Left,
            TextHeight = 12_700, TextWidth = 12_700,
        });
    }

    /// <summary>A definition embedded in the sheet, else the loaded one (then embedded too).</summary>
    private static LibSymbol? Definition(Schematic schematic, IReadOnlyDictionary<string, LibSymbol> libs, string libId)
    {
        if (schematic.LibSymbols.TryGetValue(libId, out var embedded)) return embedded;
        if (!libs.TryGetValue(libId, out var loaded)) return null;
        schematic.LibSymbols[libId] = loaded;
        return loaded;
    }

    /// <summary>One past the highest "#PWRnnn" reference on the sheet.</summary>
    private static int NextPowerFlagNumber(Schematic schematic) =>
        schematic.Symbols
            .Select(s => s.Reference)
            .Where(r => r.StartsWith("#PWR", StringComparison.Ordinal))
            .Select(r => int.TryParse(r.AsSpan(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;
}
