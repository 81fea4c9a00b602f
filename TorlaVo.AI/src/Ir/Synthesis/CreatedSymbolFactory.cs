/*
 * Writes a generated KiCad symbol file for each design part whose symbol id starts with
 * "Created:", so those parts have a library symbol to point at. MaterializeCreatedSymbols strips
 * the prefix to get the symbol name and works out a pin count from the footprint id or the part's
 * numbered pin nets. It then builds a plain rectangular IC symbol with BuildIcSymbol and saves it
 * through WriteToStore as a one-symbol library under the project's created-symbols store. Two
 * parts with the same symbol name write the same file.
 */
using System.Globalization;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Synthesis;

/// <summary>
/// Materializes one deterministic symbol per "Created:" part of a design into
/// <c>&lt;projectDir&gt;/created-symbols/Created.kicad_symdir/</c>, one symbol file per name,
/// so the design's bespoke parts appear under the created-symbol nickname.
/// </summary>
public static class CreatedSymbolFactory
{
    public const string Nickname = "Created";
    private const string StoreDirName = "created-symbols";
    private const double SchIuPerMm = 10000.0;

    public static string GetStoreRoot(string projectDir) =>
        Path.GetFullPath(Path.Combine(projectDir, StoreDirName));

    public static void MaterializeCreatedSymbols(string projectDir, BoardDesign design)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentNullException.ThrowIfNull(design);

        foreach (var part in design.Parts)
        {
            if (!part.SymbolLibId.StartsWith("Created:", StringComparison.Ordinal)) continue;
            // Slicing off the prefix means "Created:Foo" yields the symbol name "Foo".
            var symbolName = part.SymbolLibId["Created:".Length..];
            var pinCount = ResolvePinCount(part);
            // An empty pin-name array makes every pin take its own number as its name.
            var symbol = CreatedSymbolFactory.BuildIcSymbol(symbolName, pinCount, []);
            WriteToStore(projectDir, symbol);
        }
    }

    public static string WriteToStore(string projectDir, LibSymbol symbol)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectDir);
        ArgumentNullException.ThrowIfNull(symbol);
        var symDir = Path.Combine(GetStoreRoot(projectDir), "Created.kicad_symdir");
        Directory.CreateDirectory(symDir);
        // Each call builds a fresh library holding only this symbol and replaces any file already
        // at that path.
        var lib = new SymbolLibrary
        {
            Generator = "TorlaVo",
            FormatVersion = 20251024,
        };
        lib.Symbols.Add(symbol);
        var path = Path.Combine(symDir, symbol.Name + ".kicad_sym");
        KicadSymLibSerializer.SerializeToFile(lib, path);
        return Path.GetFullPath(path);
    }

    public static LibSymbol BuildIcSymbol(string name, int pinCount, string[] pinNames)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(pinNames);

        var borderMil = 12_700L;
        var bodyPinSpan = 25_400L;
        var pinPitch = 25_400L;
        var bodyWidth = 76_200L;
        // A count below two is raised to two. The left column takes the extra pin when the count
        // is odd: for 5 pins, left is 3 and right is 2, maxRows is 3, and bodyHeight is 76_200.
        var numPins = Math.Max(pinCount, 2);
        var left = (numPins + 1) / 2;
        var right = numPins - left;
        var maxRows = Math.Max(left, right);
        var bodyHeight = (long)maxRows * pinPitch;

        var sym = new LibSymbol { Name = name };
        // Reference sits above the body and Value below it, each offset by borderMil past the body
        // edge.
        sym.Properties.Add(new SchField
        {
            Name = "Reference",
            Value = "U",
            Position = new Vector2L(0, -bodyHeight / 2 - borderMil),
            TextHeight = borderMil, TextWidth = borderMil,
        });
        sym.Properties.Add(new SchField
        {
            Name = "Value",
            Value = name,
            Position = new Vector2L(0, bodyHeight / 2 + borderMil),
            TextHeight = borderMil, TextWidth = borderMil,
        });
        sym.Properties.Add(new SchField
        {
            Name = "Footprint",
            Value = string.Empty,
            IsHidden = true,
            TextHeight = borderMil, TextWidth = borderMil,
        });

        // By KiCad convention, unit 0 holds graphics shared by all units, so the body rectangle is
        // drawn there while the pins go in unit 1.
        var bodySub = new LibSubSymbol { Name = name + "_0_1", Unit = 0, BodyStyle = 1 };
        bodySub.Graphics.Add(new LibSymbolGraphic
        {
            ShapeType = SchShapeType.Rectangle,
            Start = new Vector2L(-bodyWidth / 2, -bodyHeight / 2),
            End = new Vector2L(bodyWidth / 2, bodyHeight / 2),
            StrokeWidth = 2540, Fill = SchFillType.Background,
        });
        sym.SubSymbols.Add(bodySub);

        var pinsSub = new LibSubSymbol { Name = name + "_1_1", Unit = 1, BodyStyle = 1 };
        for (var i = 0; i < left; i++)
        {
            // Rows are centred on y = 0. With left = 3, i = 0, 1, 2 gives -25_400, 0 and 25_400.
            var localY = (long)((i - (left - 1) / 2.0) * pinPitch);
            var pinNumber = (i + 1).ToString(CultureInfo.InvariantCulture);
            // Left pins start one bodyPinSpan outside the body and, at orientation 0 with length
            // bodyPinSpan, end on the body edge.
            pinsSub.Pins.Add(MakePin(pinNumber, PinName(pinNames, i, pinNumber),
                new Vector2L(-bodyWidth / 2 - bodyPinSpan, localY), 0.0, bodyPinSpan,
                PinElectricalType.Unspecified));
        }
        for (var slot = 0; slot < right; slot++)
        {
            // Right-hand numbers count down from numPins, so pin numbering continues around the
            // body. For 5 pins, slots 0 and 1 carry pins 5 and 4.
            var signalIndex = numPins - slot;
            var localY = (long)((slot - (right - 1) / 2.0) * pinPitch);
            var pinNumber = signalIndex.ToString(CultureInfo.InvariantCulture);
            // Orientation 180 points the right-hand pins back toward the body, mirroring the left
            // column.
            pinsSub.Pins.Add(MakePin(pinNumber, PinName(pinNames, signalIndex - 1, pinNumber),
                new Vector2L(bodyWidth / 2 + bodyPinSpan, localY), 180.0, bodyPinSpan,
                PinElectricalType.Unspecified));
        }
        sym.SubSymbols.Add(pinsSub);

        return sym;
    }

    internal static LibSymbolPin MakePin(
        string number, string name, Vector2L pos, double orientation, long length,
        PinElectricalType elecType = PinElectricalType.Passive)
    {
        var marker = 12_700L;
        return new LibSymbolPin
        {
            Number = number,
            Name = name,
            Position = pos,
            Orientation = orientation,
            Length = length,
            ElectricalType = elecType,
            NameTextSize = marker,
            NumberTextSize = marker,
        };
    }

    /// <summary>
    /// When no name is supplied at that index, the pin number is used as the name.
    /// </summary>
    internal static string PinName(string[] names, int index, string fallback) =>
        index < names.Length ? names[index] : fallback;

    private static int ResolvePinCount(DesignPart part)
    {
        // The footprint's pin count wins. Otherwise the highest numeric pin-net key is used, and
        // non-numeric keys count as 0: keys "1", "3" and "GND" give 3. No keys at all gives 2.
        if (GenericPackageSelector.TryParsePinCount(part.FootprintLibId, out var fromFp)) return fromFp;
        var maxPinIndex = part.PinNets.Keys
            .Select(k => int.TryParse(k, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        return Math.Max(maxPinIndex, 2);
    }
}
