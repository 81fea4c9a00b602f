/*
 * Exposes kernel functions that an AI agent calls to build KiCad schematic symbols and PCB
 * footprints and write them to .kicad_sym and .kicad_mod files; every call answers with a small
 * JSON status string. CreateComponent does the whole job in one call. It picks a reference prefix
 * and a symbol builder from the component type, picks a footprint builder from the package code,
 * and saves both into the project directory. The incremental functions share mutable instance
 * state instead: create_symbol or create_footprint must run first, the add_ functions then append
 * pins, pads or graphics to that state, and the save_ functions write the file and clear it.
 * Static builders and helpers convert millimetres to integer units and lay out pins and pads
 * symmetrically about the origin.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using Microsoft.SemanticKernel;
using TorlaVo.AI.Ir.Synthesis;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Plugins;

/// <summary>
/// Kernel plugin that lets the AI Agent create new KiCad components (symbols + footprints)
/// from scratch and save them to .kicad_sym / .kicad_mod files.
/// </summary>
public sealed class ComponentCreationPlugin
{
    /// <summary>
    /// Schematic integer units per millimetre: 12700 units are 1.27 mm and 2540 units are 0.254 mm.
    /// </summary>
    private const double SchIuPerMm = 10000d;
    /// <summary>
    /// PCB integer units per millimetre, so a 120_000 stroke is 0.12 mm and a 1.6 mm pad becomes
    /// 1_600_000.
    /// </summary>
    private const double PcbIuPerMm = 1_000_000d;

    // SMD passive package library (width, height, pitch, outerW, outerH) in mm.
    private static readonly Dictionary<string, (double W, double H, double Pitch, double OuterW, double OuterH)> s_smdPassivePackages =
        new()
        {
            ["0402"] = (0.6, 0.5, 1.0, 1.0, 0.5),
            ["0603"] = (0.8, 0.75, 1.6, 1.6, 0.8),
            ["0805"] = (1.0, 1.0, 2.0, 2.0, 1.25),
            ["1206"] = (1.0, 1.5, 3.4, 3.2, 1.6),
        };

    /// <summary>
    /// Shared by Ok, Error and CreateComponent, so every reply is indented JSON with camelCase
    /// property names such as "status", "message" and "symbolPath".
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Called again on every save or library call, so the target directory can change between
    /// calls. When it returns null, the process's current directory is used instead.
    /// </summary>
    private readonly Func<string?> _projectDirProvider;

    // In-progress symbol/footprint state — built incrementally by the AI, then saved.
    private LibSymbol? _activeSymbol;
    /// <summary>
    /// Pins go into the unit 1 subsymbol and body graphics into the unit 0 subsymbol. Both are also
    /// held inside _activeSymbol, so adding to them changes the symbol that save_symbol writes.
    /// CreateSymbol sets all three fields together and SaveSymbol clears them together.
    /// </summary>
    private LibSubSymbol? _activePinSub;
    private LibSubSymbol? _activeGraphicSub;
    /// <summary>
    /// Kept apart from the symbol state: a footprint and a symbol can be in progress at the same
    /// time, and neither save touches the other.
    /// </summary>
    private Footprint? _activeFootprint;

    /// <summary>
    /// Stores only the directory provider; no symbol or footprint state exists until a create_
    /// function runs.
    /// </summary>
    public ComponentCreationPlugin(Func<string?> projectDirProvider)
    {
        _projectDirProvider = projectDirProvider;
    }

    // ----------------------------------------------------------------
    // One-shot component creation
    // ----------------------------------------------------------------

    [KernelFunction("create_component")]
    [Description(
        "Creates a complete symbol + footprint pair for a standard component and saves both to KiCad library files. " +
        "Supported componentType: resistor, capacitor, inductor, led, diode, transistor, ic, connector. " +
        "Supported footprintType: 0402, 0603, 0805, 1206, sot23, soic8, dip8, dip14, dip16, tht_2pin, sip_N (e.g. sip_4).")]
    public string CreateComponent(
        [Description("Component type: resistor, capacitor, inductor, led, diode, transistor, ic, connector")]
        string componentType,
        [Description("Component name (e.g. 'R_10k', 'LM358')")]
        string name,
        [Description("Number of pins")]
        int pinCount,
        [Description("Comma-separated pin names (optional, auto-generated if omitted)")]
        string? pinNames = null,
        [Description("Footprint type: 0402, 0603, 0805, 1206, sot23, soic8, dip8, dip14, dip16, tht_2pin, sip_N")]
        string footprintType = "0805",
        [Description("Component value (e.g. '10k', '100nF')")]
        string? value = null)
    {
        // --- Resolve pin names ---
        var names = pinNames?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    ?? Array.Empty<string>();

        // --- Build symbol ---
        string reference;
        // The prefix is chosen case-insensitively. "led" and "diode" share "D", and any
        // unrecognised type gets "U", the same as "ic".
        switch (componentType.ToLowerInvariant())
        {
            case "resistor": reference = "R"; break;
            case "capacitor": reference = "C"; break;
            case "inductor": reference = "L"; break;
            case "led": reference = "D"; break;
            case "diode": reference = "D"; break;
            case "transistor": reference = "Q"; break;
            case "ic": reference = "U"; break;
            case "connector": reference = "J"; break;
            default: reference = "U"; break;
        }

        // Unknown types fall back to the IC builder, matching the "U" prefix above. The five
        // two-terminal kinds share the passive builder and differ only in the reference passed in.
        LibSymbol symbol = componentType.ToLowerInvariant() switch
        {
            "resistor" or "inductor" or "capacitor" or "led" or "diode"
                => BuildPassiveSymbol(name, reference, pinCount, names),
            "transistor" => BuildTransistorSymbol(name, pinCount, names),
            "ic" => BuildIcSymbol(name, pinCount, names),
            "connector" => BuildConnectorSymbol(name, pinCount, names),
            _ => BuildIcSymbol(name, pinCount, names),
        };
        // First throws InvalidOperationException when no property is named Value; the passive and
        // connector builders here always add one. The value argument is used when given, otherwise
        // the component name.
        symbol.Properties.First(p => p.Name == "Value").Value = value ?? name;

        // --- Build footprint ---
        Footprint footprint;
        // The exact SMD package codes are tested before the prefix tests, and anything unmatched
        // falls back to an 0805 footprint. For "dip", "soic" and "sip_" the pin count comes from
        // the trailing digits, e.g. "dip14" gives 14, while a bare "dip" uses pinCount.
        var normalizedFp = footprintType.ToLowerInvariant();
        if (s_smdPassivePackages.ContainsKey(normalizedFp))
            footprint = BuildSmdPassiveFootprint(name, normalizedFp);
        else if (normalizedFp.StartsWith("dip", StringComparison.Ordinal))
            footprint = BuildDipFootprint(name, ParseTrailingInt(normalizedFp, pinCount));
        else if (normalizedFp.StartsWith("soic", StringComparison.Ordinal))
            footprint = BuildSoicFootprint(name, ParseTrailingInt(normalizedFp, pinCount));
        else if (normalizedFp == "sot23")
            footprint = BuildSotFootprint(name, pinCount);
        else if (normalizedFp == "tht_2pin")
            footprint = BuildThtTwoPinFootprint(name);
        else if (normalizedFp.StartsWith("sip_", StringComparison.Ordinal))
            footprint = BuildSipFootprint(name, ParseTrailingInt(normalizedFp, pinCount));
        else
            footprint = BuildSmdPassiveFootprint(name, "0805");

        // --- Save to disk ---
        var projectDir = _projectDirProvider() ?? Directory.GetCurrentDirectory();
        // Both file names are the component name itself, so a second call with the same name
        // targets the same paths. The symbol file is merged by name, as described at
        // SaveSymbolToFile.
        var symPath = Path.Combine(projectDir, name + ".kicad_sym");
        var fpPath = Path.Combine(projectDir, name + ".kicad_mod");

        // The symbol is saved before the footprint. An exception from either save is not caught
        // here and leaves this method instead of becoming an error reply.
        SaveSymbolToFile(symbol, symPath);
        KicadModSerializer.SerializeToFile(footprint, fpPath);

        // The reply echoes footprintType as the caller gave it, not the normalised or fallback
        // package that was actually built.
        return JsonSerializer.Serialize(new
        {
            status = "ok",
            symbolPath = symPath,
            footprintPath = fpPath,
            symbolName = symbol.Name,
            pinCount,
            footprintType,
            value = value ?? name,
        }, s_jsonOptions);
    }

    // ----------------------------------------------------------------
    // Incremental symbol building
    // ----------------------------------------------------------------

    [KernelFunction("create_symbol")]
    [Description("Starts building a new symbol. Clears any previous in-progress symbol.")]
    public string CreateSymbol(
        [Description("Symbol name")] string name,
        [Description("Reference prefix (e.g. 'R', 'U', 'J')")] string reference = "U")
    {
        // All three fields use 1.27 mm text, and no positions are assigned here. Replacing
        // _activeSymbol discards any unsaved symbol without a warning. Value starts as the symbol
        // name, and no incremental call changes it later.
        long textH = 12700L; // 1.27 mm
        _activeSymbol = new LibSymbol { Name = name };
        _activeSymbol.Properties.Add(new SchField
        {
            Name = "Reference",
            Value = reference,
            TextHeight = textH,
            TextWidth = textH,
        });
        _activeSymbol.Properties.Add(new SchField
        {
            Name = "Value",
            Value = name,
            TextHeight = textH,
            TextWidth = textH,
        });
        _activeSymbol.Properties.Add(new SchField
        {
            Name = "Footprint",
            Value = string.Empty,
            IsHidden = true,
            TextHeight = textH,
            TextWidth = textH,
        });

        // Subsymbol names follow a name_unit_style pattern. "_1_1" holds the pins of unit 1 and
        // "_0_1" holds the body graphics in unit 0.
        _activePinSub = new LibSubSymbol { Name = name + "_1_1", Unit = 1, BodyStyle = 1 };
        _activeGraphicSub = new LibSubSymbol { Name = name + "_0_1", Unit = 0, BodyStyle = 1 };
        // The graphic subsymbol is added first, so it comes before the pins in SubSymbols, the
        // same order the passive and connector builders use.
        _activeSymbol.SubSymbols.Add(_activeGraphicSub);
        _activeSymbol.SubSymbols.Add(_activePinSub);

        return Ok($"Symbol '{name}' created. Add pins with add_symbol_pin and graphics with add_symbol_graphic.");
    }

    /// <summary>
    /// Every pin gets a 2.54 mm length and 1.27 mm name and number text; only position, orientation
    /// and electrical type vary. The position goes through SchMm, so (2.54, -1.27) mm becomes
    /// (25400, -12700).
    /// </summary>
    [KernelFunction("add_symbol_pin")]
    [Description("Adds a pin to the in-progress symbol.")]
    public string AddSymbolPin(
        [Description("Pin number (e.g. '1', '2')")] string number,
        [Description("Pin name (e.g. 'VCC', 'GND')")] string name,
        [Description("X position in mm")] double xMm,
        [Description("Y position in mm")] double yMm,
        [Description("Orientation in degrees: 0=right, 90=up, 180=left, 270=down")]
        double orientation = 0,
        [Description("Electrical type: passive, input, output, bidirectional, power_in, power_out, unspecified")]
        string electricalType = "passive")
    {
        // Checks the pin subsymbol rather than _activeSymbol; the two are always set and cleared
        // together.
        if (_activePinSub == null)
            return Error("No active symbol. Call create_symbol first.");

        // Pins are appended in call order without any check for repeated numbers. An unrecognised
        // electrical-type word becomes Passive in ParsePinElectricalType.
        _activePinSub.Pins.Add(new LibSymbolPin
        {
            Number = number,
            Name = name,
            Position = SchMm(xMm, yMm),
            Orientation = orientation,
            Length = 25400L, // 2.54 mm
            ElectricalType = ParsePinElectricalType(electricalType),
            NameTextSize = 12700L,
            NumberTextSize = 12700L,
        });

        return Ok($"Pin {number} '{name}' added at ({xMm}, {yMm}).");
    }

    /// <summary>
    /// Builds one LibSymbolGraphic with a 0.254 mm stroke and appends it to the unit 0 subsymbol.
    /// The shape word decides which of Start/End, Center/Radius or Points get filled.
    /// </summary>
    [KernelFunction("add_symbol_graphic")]
    [Description("Adds a body graphic to the in-progress symbol. Supported shapes: rectangle, circle, polyline.")]
    public string AddSymbolGraphic(
        [Description("Shape type: rectangle, circle, polyline")] string shape,
        [Description("Coordinates in mm as comma-separated: x1,y1,x2,y2 for rect; cx,cy,radius for circle; x1,y1,x2,y2,...,xN,yN for polyline")]
        string coords,
        [Description("Fill: none, outline, background")] string fill = "background")
    {
        if (_activeGraphicSub == null)
            return Error("No active symbol. Call create_symbol first.");

        // Coordinates are parsed before the shape is examined, using the invariant culture, so '.'
        // is the decimal separator. A non-numeric or empty entry makes double.Parse throw
        // FormatException, which is not caught here.
        var c = coords.Split(',', StringSplitOptions.TrimEntries)
            .Select(s => double.Parse(s, CultureInfo.InvariantCulture))
            .ToArray();

        // Any fill word other than "outline" or "background" means no fill; the parameter defaults
        // to "background".
        var g = new LibSymbolGraphic
        {
            StrokeWidth = 2540L, // 0.254 mm — matches KiCad symbol library convention
            StrokeStyle = SchStrokeType.Default,
            Fill = fill.ToLowerInvariant() switch
            {
                "outline" => SchFillType.Outline,
                "background" => SchFillType.Background,
                _ => SchFillType.None,
            },
        };

        // Each branch checks only the minimum count. Numbers beyond x1,y1,x2,y2 for a rectangle or
        // beyond cx,cy,radius for a circle are ignored.
        switch (shape.ToLowerInvariant())
        {
            case "rectangle":
                if (c.Length < 4) return Error("Rectangle needs x1,y1,x2,y2.");
                g.ShapeType = SchShapeType.Rectangle;
                g.Start = SchMm(c[0], c[1]);
                g.End = SchMm(c[2], c[3]);
                break;
            case "circle":
                if (c.Length < 3) return Error("Circle needs cx,cy,radius.");
                g.ShapeType = SchShapeType.Circle;
                g.Center = SchMm(c[0], c[1]);
                // The radius is converted on its own: 1.27 mm becomes 12700 units, and the cast
                // truncates toward zero.
                g.Radius = (long)(c[2] * SchIuPerMm);
                break;
            case "polyline":
                // Needs at least two points and an even count. "0,0,2.54,0" gives one segment,
                // while five numbers are rejected.
                if (c.Length < 4 || c.Length % 2 != 0)
                    return Error("Polyline needs pairs of x,y coordinates.");
                g.ShapeType = SchShapeType.Polyline;
                for (int i = 0; i < c.Length; i += 2)
                    g.Points.Add(SchMm(c[i], c[i + 1]));
                break;
            default:
                return Error($"Unknown shape '{shape}'. Use rectangle, circle, or polyline.");
        }

        // Only reached when no branch returned an error, so a failed call leaves the symbol
        // unchanged.
        _activeGraphicSub.Graphics.Add(g);
        return Ok($"Added {shape} graphic.");
    }

    [KernelFunction("save_symbol")]
    [Description("Saves the in-progress symbol to a .kicad_sym file. If the file already exists, the symbol is appended to it (or replaces one with the same name).")]
    public string SaveSymbol(
        [Description("Output file path (optional, defaults to project dir)")]
        string? filePath = null)
    {
        if (_activeSymbol == null)
            return Error("No active symbol to save.");

        var projectDir = _projectDirProvider() ?? Directory.GetCurrentDirectory();
        // Path.Combine returns filePath unchanged when it is rooted. A relative filePath goes
        // under the project directory, and with no filePath the symbol name plus ".kicad_sym" is
        // used.
        var path = Path.Combine(projectDir, filePath ?? _activeSymbol.Name + ".kicad_sym");
        SaveSymbolToFile(_activeSymbol, path);

        var savedName = _activeSymbol.Name;
        // The state is cleared only after SaveSymbolToFile returns, so a failed write keeps the
        // symbol for a retry. After a successful save, add_ calls report an error until
        // create_symbol runs again.
        _activeSymbol = null;
        _activePinSub = null;
        _activeGraphicSub = null;

        return Ok($"Symbol '{savedName}' saved to {path}.");
    }

    // ----------------------------------------------------------------
    // Add symbol to an existing library file
    // ----------------------------------------------------------------

    [KernelFunction("add_symbol_to_library")]
    [Description("Adds a symbol from a standalone .kicad_sym file into an existing symbol library file. Use this to add a previously created component to a project library.")]
    public string AddSymbolToLibrary(
        [Description("Path to the source .kicad_sym file containing the symbol")] string sourceSymbolPath,
        [Description("Path to the target library .kicad_sym file")] string targetLibraryPath)
    {
        // Both paths resolve the same way: a rooted path is used as given, and a relative one is
        // joined to the project directory.
        var projectDir = _projectDirProvider() ?? Directory.GetCurrentDirectory();
        var srcFull = Path.IsPathRooted(sourceSymbolPath) ? sourceSymbolPath : Path.Combine(projectDir, sourceSymbolPath);
        var tgtFull = Path.IsPathRooted(targetLibraryPath) ? targetLibraryPath : Path.Combine(projectDir, targetLibraryPath);

        if (!File.Exists(srcFull))
            return Error($"Source file not found: {sourceSymbolPath}");
        if (!File.Exists(tgtFull))
            return Error($"Target library not found: {targetLibraryPath}");

        // Both files must already exist; a missing target library is reported as an error, not
        // created.
        var sourceLib = KicadSymLibParser.ParseFile(srcFull);
        if (sourceLib.Symbols.Count == 0)
            return Error($"Source file contains no symbols.");

        var targetLib = KicadSymLibParser.ParseFile(tgtFull);
        var addedNames = new List<string>();

        foreach (var symbol in sourceLib.Symbols)
        {
            // Matching is by exact, case-sensitive name. A same-named symbol is replaced in place,
            // keeping its position in the list; otherwise the new symbol is appended. Every source
            // symbol goes into addedNames either way.
            var existing = targetLib.Symbols.FindIndex(s => s.Name == symbol.Name);
            if (existing >= 0)
                targetLib.Symbols[existing] = symbol;
            else
                targetLib.Symbols.Add(symbol);
            addedNames.Add(symbol.Name);
        }

        // The whole parsed target library is written back, so the file afterwards holds whatever
        // the serializer produces from the parsed model.
        KicadSymLibSerializer.SerializeToFile(targetLib, tgtFull);
        return Ok($"Added symbol(s) {string.Join(", ", addedNames)} to {targetLibraryPath}. Library now has {targetLib.Symbols.Count} symbols.");
    }

    [KernelFunction("add_footprint_to_library")]
    [Description("Adds a footprint .kicad_mod file into a .pretty footprint library directory. Use this to add a previously created footprint to a project library.")]
    public string AddFootprintToLibrary(
        [Description("Path to the source .kicad_mod file")] string sourceFootprintPath,
        [Description("Path to the target .pretty library directory")] string targetLibraryDir)
    {
        var projectDir = _projectDirProvider() ?? Directory.GetCurrentDirectory();
        var srcFull = Path.IsPathRooted(sourceFootprintPath) ? sourceFootprintPath : Path.Combine(projectDir, sourceFootprintPath);
        var tgtDirFull = Path.IsPathRooted(targetLibraryDir) ? targetLibraryDir : Path.Combine(projectDir, targetLibraryDir);

        if (!File.Exists(srcFull))
            return Error($"Source file not found: {sourceFootprintPath}");
        if (!Directory.Exists(tgtDirFull))
            return Error($"Target library directory not found: {targetLibraryDir}");

        // The target keeps the source's file name, e.g. "out/R_10k.kicad_mod" is copied to
        // "R_10k.kicad_mod" inside the .pretty directory. The footprint file is copied byte for
        // byte and never parsed.
        var fileName = Path.GetFileName(srcFull);
        var tgtFile = Path.Combine(tgtDirFull, fileName);

        // overwrite: true replaces an existing footprint file of the same name without a warning.
        File.Copy(srcFull, tgtFile, overwrite: true);
        return Ok($"Footprint '{fileName}' added to {targetLibraryDir}.");
    }

    // ----------------------------------------------------------------
    // Incremental footprint building
    // ----------------------------------------------------------------

    [KernelFunction("create_footprint")]
    [Description("Starts building a new footprint. Clears any previous in-progress footprint.")]
    public string CreateFootprint(
        [Description("Footprint name")] string name)
    {
        // Sets only the library id, the placeholder reference "REF**" and the value. Pads and
        // graphics start empty, and any unsaved footprint is discarded.
        _activeFootprint = new Footprint
        {
            LibraryId = name,
            Reference = "REF**",
            Value = name,
        };
        return Ok($"Footprint '{name}' created. Add pads with add_footprint_pad and graphics with add_footprint_graphic.");
    }

    /// <summary>
    /// Adds one pad after a size check; BuildPad maps the type and shape words and converts
    /// millimetres to PCB units.
    /// </summary>
    [KernelFunction("add_footprint_pad")]
    [Description("Adds a pad to the in-progress footprint.")]
    public string AddFootprintPad(
        [Description("Pad number (e.g. '1', '2')")] string number,
        [Description("X position in mm")] double xMm,
        [Description("Y position in mm")] double yMm,
        [Description("Pad type: smd, pth, npth")] string type = "smd",
        [Description("Pad shape: circle, rect, roundrect, oval")] string shape = "roundrect",
        [Description("Pad width in mm")] double widthMm = 1.0,
        [Description("Pad height in mm")] double heightMm = 1.0,
        [Description("Drill diameter in mm (for pth/npth)")] double drillMm = 0.0)
    {
        // The active-footprint check comes first, so a missing footprint is reported even when the
        // size is also invalid.
        if (_activeFootprint == null)
            return Error("No active footprint. Call create_footprint first.");

        // Guard against zero-sized pads: KiCad cannot open a footprint library containing them.
        if (widthMm <= 0.0 || heightMm <= 0.0)
            return Error($"Pad {number} was not added: width and height must both be greater than 0 mm " +
                         $"(got {widthMm.ToString(System.Globalization.CultureInfo.InvariantCulture)} x {heightMm.ToString(System.Globalization.CultureInfo.InvariantCulture)}). " +
                         $"KiCad cannot open a footprint library containing a pad of that size. " +
                         $"Retry with the pad's real copper dimensions.");

        // drillMm is used only for pth or npth pads; for smd pads it is ignored.
        var pad = BuildPad(number, xMm, yMm, type, shape, widthMm, heightMm, drillMm);
        _activeFootprint.Pads.Add(pad);
        return Ok($"Pad {number} added at ({xMm}, {yMm}) mm.");
    }

    /// <summary>
    /// Adds a rectangle, line or circle on a layer chosen by ParseFootprintLayer, with its stroke
    /// width derived from that layer.
    /// </summary>
    [KernelFunction("add_footprint_graphic")]
    [Description("Adds a graphic element (silkscreen, courtyard, fabrication) to the in-progress footprint.")]
    public string AddFootprintGraphic(
        [Description("Shape: rectangle, line, circle")] string shape,
        [Description("Layer: F.SilkS, F.CrtYd, F.Fab")] string layer,
        [Description("Coordinates in mm: x1,y1,x2,y2 for rect/line; cx,cy,radius for circle")]
        string coords)
    {
        if (_activeFootprint == null)
            return Error("No active footprint. Call create_footprint first.");

        // Parsed the same way as symbol graphics: invariant culture, and a bad number throws
        // FormatException here.
        var c = coords.Split(',', StringSplitOptions.TrimEntries)
            .Select(s => double.Parse(s, CultureInfo.InvariantCulture))
            .ToArray();

        var layerId = ParseFootprintLayer(layer);
        // Stroke width follows the layer: 0.12 mm on silkscreen, 0.05 mm on courtyard, and 0.1 mm
        // on any other layer such as fabrication. The footprint builders below use the same three
        // widths.
        long strokeWidth = layerId switch
        {
            LayerId.FSilkS or LayerId.BSilkS => 120_000L,
            LayerId.FCrtYd or LayerId.BCrtYd => 50_000L,
            _ => 100_000L,
        };

        var g = new Shape
        {
            Layer = layerId,
            StrokeWidth = strokeWidth,
        };

        switch (shape.ToLowerInvariant())
        {
            case "rectangle":
                if (c.Length < 4) return Error("Rectangle needs x1,y1,x2,y2.");
                g.ShapeType = ShapeType.Rectangle;
                // Any two opposite corners are accepted; no order between x1 and x2 is enforced.
                g.AbsoluteStart = PcbMm(c[0], c[1]);
                g.AbsoluteEnd = PcbMm(c[2], c[3]);
                break;
            case "line":
                if (c.Length < 4) return Error("Line needs x1,y1,x2,y2.");
                g.ShapeType = ShapeType.Line;
                g.AbsoluteStart = PcbMm(c[0], c[1]);
                g.AbsoluteEnd = PcbMm(c[2], c[3]);
                break;
            case "circle":
                if (c.Length < 3) return Error("Circle needs cx,cy,radius.");
                g.ShapeType = ShapeType.Circle;
                g.AbsoluteCenter = PcbMm(c[0], c[1]);
                // The radius is converted alone: 0.5 mm becomes 500_000 units, truncated toward
                // zero.
                g.Radius = (long)(c[2] * PcbIuPerMm);
                break;
            default:
                return Error($"Unknown shape '{shape}'.");
        }

        _activeFootprint.Graphics.Add(g);
        return Ok($"Added {shape} on {layer}.");
    }

    [KernelFunction("save_footprint")]
    [Description("Saves the in-progress footprint to a .kicad_mod file.")]
    public string SaveFootprint(
        [Description("Output file path (optional, defaults to project dir)")]
        string? filePath = null)
    {
        if (_activeFootprint == null)
            return Error("No active footprint to save.");

        var projectDir = _projectDirProvider() ?? Directory.GetCurrentDirectory();
        // The default file name comes from LibraryId, which CreateFootprint set to the footprint
        // name. A rooted filePath is used as given.
        var path = Path.Combine(projectDir, filePath ?? _activeFootprint.LibraryId + ".kicad_mod");
        KicadModSerializer.SerializeToFile(_activeFootprint, path);

        // Cleared only after the serializer returns, so a failed write leaves the footprint
        // available for another save.
        _activeFootprint = null;
        return Ok($"Footprint saved to {path}.");
    }

    // ================================================================
    // Symbol builders
    // ================================================================

    private static LibSymbol BuildPassiveSymbol(string name, string reference, int pinCount, string[] pinNames)
    {
        // Builds a symbol whose body is a 2.54 x 1.27 mm rectangle centred on the origin, with
        // Reference text at y = -1.27 mm and Value text at y = +1.27 mm.
        const long defaultTextHeight = 12700L;   // 1.27 mm
        const long bodySize = 25400L;            // 2.54 mm (1 standard grid square)
        const long pinLen = 25400L;              // 2.54 mm — leaves 1 gridspace of wire between pin tip and body
        const long pinOffset = 12700L;           // 1.27 mm

        var symbol = new LibSymbol { Name = name };

        // Properties
        symbol.Properties.Add(new SchField
        {
            Name = "Reference",
            Value = reference,
            Position = new Vector2L(0, -pinOffset),
            TextHeight = defaultTextHeight,
            TextWidth = defaultTextHeight,
        });
        symbol.Properties.Add(new SchField
        {
            Name = "Value",
            Value = name,
            Position = new Vector2L(0, pinOffset),
            TextHeight = defaultTextHeight,
            TextWidth = defaultTextHeight,
        });
        symbol.Properties.Add(new SchField
        {
            Name = "Footprint",
            Value = string.Empty,
            IsHidden = true,
            TextHeight = defaultTextHeight,
            TextWidth = defaultTextHeight,
        });

        // Body subsymbol (unit=0)
        var bodySub = new LibSubSymbol { Name = name + "_0_1", Unit = 0, BodyStyle = 1 };
        // The body spans x ±12700 and y ±6350, so a 25400-long pin whose tip sits 25400 outside a
        // side edge ends exactly on that edge.
        bodySub.Graphics.Add(new LibSymbolGraphic
        {
            ShapeType = SchShapeType.Rectangle,
            Start = new Vector2L(-bodySize / 2, -pinOffset / 2),
            End = new Vector2L(bodySize / 2, pinOffset / 2),
            StrokeWidth = 2540L, // 0.254 mm — matches KiCad symbol library convention
            Fill = SchFillType.Background,
        });
        symbol.SubSymbols.Add(bodySub);

        // Pin subsymbol (unit=1)
        var pinSub = new LibSubSymbol { Name = name + "_1_1", Unit = 1, BodyStyle = 1 };

        // Pin layout: pin 1 left, pin 2 right, remaining pins distributed on left/right
        // For a 2-pin passive: standard horizontal layout
        int n = Math.Max(pinCount, 2);

        // A pinCount below 2 is raised to 2, so 0 or 1 still gives a two-pin part. Pin 1 sits at x
        // = -38100 pointing right (0°) and ends on the left body edge at -12700.
        if (n == 2)
        {
            // 2 pins: one on each side
            pinSub.Pins.Add(MakePin("1", PinName(pinNames, 0, "1"),
                new Vector2L(-bodySize / 2 - pinLen, 0), 0.0, pinLen));
            // Mirror of pin 1: tip at x = 38100, pointing left (180°), ending on the right edge at
            // 12700.
            pinSub.Pins.Add(MakePin("2", PinName(pinNames, 1, "2"),
                new Vector2L(bodySize / 2 + pinLen, 0), 180.0, pinLen));
        }
        else
        {
            // Multi-pin: spread on left/right sides
            int leftCount = (n + 1) / 2;
            // The left side takes the extra pin when n is odd: n = 5 gives three left pins
            // numbered 1 to 3 and two right pins numbered 4 and 5.
            int rightCount = n - leftCount;
            long leftY = 25400L; // 2.54 mm pin spacing — 1 KiCad grid square
            for (int i = 0; i < leftCount; i++)
            {
                // Centres each column on y = 0. For three left pins, i = 0, 1, 2 gives -25400, 0
                // and 25400; two right pins land at -12700 and 12700. The body rectangle keeps its
                // fixed 1.27 mm height whatever the pin count.
                long py = (long)((i - (leftCount - 1) / 2.0) * leftY);
                var num = (i + 1).ToString(CultureInfo.InvariantCulture);
                pinSub.Pins.Add(MakePin(num, PinName(pinNames, i, num),
                    new Vector2L(-bodySize / 2 - pinLen, py), 0, pinLen));
            }
            for (int i = 0; i < rightCount; i++)
            {
                long py = (long)((i - (rightCount - 1) / 2.0) * leftY);
                int pinNum = leftCount + i + 1;
                var num = pinNum.ToString(CultureInfo.InvariantCulture);
                // Right-hand pins continue the numbering after the left ones, and their names are
                // looked up by the zero-based index pinNum - 1.
                pinSub.Pins.Add(MakePin(num, PinName(pinNames, pinNum - 1, num),
                    new Vector2L(bodySize / 2 + pinLen, py), 180.0, pinLen));
            }
        }

        symbol.SubSymbols.Add(pinSub);
        return symbol;
    }

    private static LibSymbol BuildTransistorSymbol(string name, int pinCount, string[] pinNames)
    {
        // At least three pins. The defaults are B, C, E for three pins and the plain numbers
        // "1".."n" for more; any caller-supplied names replace the defaults entirely, and the IC
        // builder lays out the result.
        int n = Math.Max(pinCount, 3);
        var defaultNames = new[] { "B", "C", "E" };
        if (n > 3) defaultNames = Enumerable.Range(1, n).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray();
        return BuildIcSymbol(name, n, pinNames.Length > 0 ? pinNames : defaultNames);
    }

    /// <summary>
    /// Thin wrapper, so CreateComponent and the transistor builder both reach the shared factory
    /// through one private name; the layout is decided there.
    /// </summary>
    private static LibSymbol BuildIcSymbol(string name, int pinCount, string[] pinNames)
    {
        // Delegate to the shared symbol factory.
        return CreatedSymbolFactory.BuildIcSymbol(name, pinCount, pinNames);
    }

    /// <summary>
    /// Builds a single-column connector: a 5.08 mm wide body, one 2.54 mm pitch of height per pin,
    /// and every pin on the left side pointing right.
    /// </summary>
    private static LibSymbol BuildConnectorSymbol(string name, int pinCount, string[] pinNames)
    {
        const long defaultTextHeight = 12700L; // 1.27 mm
        const long pinLen = 25400L; // 2.54 mm — KiCad grid square
        const long pinSpacing = 25400L; // 2.54 mm pitch

        // At least one pin. For n = 4 the body is 101600 units tall, spanning y ±50800.
        int n = Math.Max(pinCount, 1);
        long bodyWidth = 50_800L;
        long bodyHeight = n * pinSpacing;

        var symbol = new LibSymbol { Name = name };
        // Reference is always "J" here, since CreateComponent does not pass its prefix in, though
        // that prefix is also "J" for connectors. Both texts sit 1.27 mm beyond the top and bottom
        // body edges.
        symbol.Properties.Add(new SchField
        {
            Name = "Reference", Value = "J",
            Position = new Vector2L(0, -bodyHeight / 2 - defaultTextHeight),
            TextHeight = defaultTextHeight, TextWidth = defaultTextHeight
        });
        symbol.Properties.Add(new SchField
        {
            Name = "Value", Value = name,
            Position = new Vector2L(0, bodyHeight / 2 + defaultTextHeight),
            TextHeight = defaultTextHeight, TextWidth = defaultTextHeight
        });
        symbol.Properties.Add(new SchField
        {
            Name = "Footprint", Value = string.Empty, IsHidden = true,
            TextHeight = defaultTextHeight, TextWidth = defaultTextHeight
        });

        var bodySub = new LibSubSymbol { Name = name + "_0_1", Unit = 0, BodyStyle = 1 };
        bodySub.Graphics.Add(new LibSymbolGraphic
        {
            ShapeType = SchShapeType.Rectangle,
            Start = new Vector2L(-bodyWidth / 2, -bodyHeight / 2),
            End = new Vector2L(bodyWidth / 2, bodyHeight / 2),
            StrokeWidth = 2540L,
            Fill = SchFillType.Background
        });
        symbol.SubSymbols.Add(bodySub);

        var pinSub = new LibSubSymbol { Name = name + "_1_1", Unit = 1, BodyStyle = 1 };
        for (int i = 0; i < n; i++)
        {
            // Same centring as the passive pins: n = 4 gives y = -38100, -12700, 12700 and 38100,
            // each half a pitch inside the body edges. Tips at x = -50800 end on the left edge at
            // -25400.
            long py = (long)((i - (n - 1) / 2.0) * pinSpacing);
            var num = (i + 1).ToString(CultureInfo.InvariantCulture);
            pinSub.Pins.Add(MakePin(num, PinName(pinNames, i, num),
                new Vector2L(-bodyWidth / 2 - pinLen, py), 0, pinLen));
        }
        symbol.SubSymbols.Add(pinSub);

        return symbol;
    }

    // ================================================================
    // Footprint builders
    // ================================================================

    private static Footprint BuildSmdPassiveFootprint(string name, string packageCode)
    {
        // Indexes the dictionary directly, so packageCode must be one of its keys; CreateComponent
        // ensures this by checking ContainsKey or by passing "0805". The tuple holds pad width,
        // pad height, pad centre-to-centre pitch, and package outline width and height.
        var (pw, ph, pitch, outerW, outerH) = s_smdPassivePackages[packageCode];
        var fp = new Footprint { LibraryId = name, Reference = "REF**", Value = name };

        // Two pads symmetric around origin
        double halfPitch = pitch / 2.0;
        fp.Pads.Add(BuildSmdPad("1", -halfPitch, 0.0, pw, ph));
        fp.Pads.Add(BuildSmdPad("2", halfPitch, 0.0, pw, ph));

        // Silkscreen: outline around the package and the pads
        double cW = outerH / 2.0 + 0.12;         // vertical extent
        // For 0805 the silkscreen box is ±1.62 by ±0.745 mm. Horizontally that is the pad centre
        // at 1.0 plus the 0.5 pad half-width plus 0.12; vertically it is half the 1.25 mm package
        // height plus 0.12.
        double cL = halfPitch + pw / 2.0 + 0.12; // horizontal extent, clear of the pads
        AddRectGraphic(fp, LayerId.FSilkS, -cL, -cW, cL, cW, 120_000);

        // Courtyard: around the pads
        double silkW = halfPitch + pw / 2.0 + 0.25;
        // The courtyard adds 0.25 mm beyond the pad edge and beyond the larger of pad height and
        // package height; for 0805 that is ±1.75 by ±0.875 mm.
        double silkH = Math.Max(ph, outerH) / 2.0 + 0.25;
        AddRectGraphic(fp, LayerId.FCrtYd, -silkW, -silkH, silkW, silkH, 50_000);

        // Fabrication: package outline
        AddRectGraphic(fp, LayerId.FFab, -outerW / 2, -outerH / 2, outerW / 2, outerH / 2, 100_000);

        return fp;
    }

    /// <summary>
    /// Builds a through-hole dual-row footprint: 1.6 mm pads on 0.8 mm drills, rows 7.62 mm apart,
    /// 2.54 mm pitch.
    /// </summary>
    private static Footprint BuildDipFootprint(string name, int pinCount)
    {
        int n = Math.Max(pinCount, 2);
        // Odd counts round up and counts below 2 become 2, so dip7 yields 8 pads.
        if (n % 2 != 0) n++; // DIP must have even pin count
        int pinsPerSide = n / 2;
        double pitch = 2.54;
        double rowSpacing = 7.62; // 300 mil / 0.3"
        double padDia = 1.6;
        double drillDia = 0.8;

        var fp = new Footprint { LibraryId = name, Reference = "REF**", Value = name };

        // Pads: left column top-to-bottom, then right column bottom-to-top
        for (int i = 0; i < pinsPerSide; i++)
        {
            // Both columns share each y. For 8 pins, y = -3.81, -1.27, 1.27 and 3.81; left pads
            // are 1 to 4 and the right pads at the same heights are 8 to 5, so numbering runs down
            // the left and back up the right.
            double y = (i - (pinsPerSide - 1) / 2.0) * pitch;
            fp.Pads.Add(BuildPthPad((i + 1).ToString(CultureInfo.InvariantCulture), -rowSpacing / 2, y, padDia, drillDia));
            fp.Pads.Add(BuildPthPad((n - i).ToString(CultureInfo.InvariantCulture), rowSpacing / 2, y, padDia, drillDia));
        }

        // Silkscreen
        double cY = (pinsPerSide - 1) * pitch / 2.0 + 1.5;
        // For 8 pins the silkscreen box is ±5.31 mm both ways, 1.5 mm past the outer pad centres.
        // The courtyard grows it by 0.5 mm and the fabrication outline shrinks it by 0.2 mm.
        double cX = rowSpacing / 2.0 + 1.5;
        AddRectGraphic(fp, LayerId.FSilkS, -cX, -cY, cX, cY, 120_000);

        // Courtyard
        AddRectGraphic(fp, LayerId.FCrtYd, -cX - 0.5, -cY - 0.5, cX + 0.5, cY + 0.5, 50_000);

        // Fabrication
        AddRectGraphic(fp, LayerId.FFab, -cX + 0.2, -cY + 0.2, cX - 0.2, cY - 0.2, 100_000);

        return fp;
    }

    /// <summary>
    /// Same row and numbering scheme as the DIP builder, but with 1.5 x 0.6 mm SMD pads on a 1.27
    /// mm pitch and no fabrication outline.
    /// </summary>
    private static Footprint BuildSoicFootprint(string name, int pinCount)
    {
        int n = Math.Max(pinCount, 2);
        if (n % 2 != 0) n++;
        int pinsPerSide = n / 2;
        double pitch = 1.27;
        double bodyWidth = 5.4;
        double padW = 1.5;
        double padH = 0.6;

        var fp = new Footprint { LibraryId = name, Reference = "REF**", Value = name };

        // SMD pads: left column top-to-bottom, then right column bottom-to-top
        for (int i = 0; i < pinsPerSide; i++)
        {
            double y = (i - (pinsPerSide - 1) / 2.0) * pitch;
            // Pad centres sit at ±2.7 mm, half of bodyWidth.
            fp.Pads.Add(BuildSmdPad((i + 1).ToString(CultureInfo.InvariantCulture), -bodyWidth / 2, y, padW, padH));
            fp.Pads.Add(BuildSmdPad((n - i).ToString(CultureInfo.InvariantCulture), bodyWidth / 2, y, padW, padH));
        }

        // Silkscreen
        double cY = (pinsPerSide - 1) * pitch / 2.0 + 1.0;
        // For soic8, cX = 2.7 + 0.75 + 0.3 = 3.75 mm and cY = 1.905 + 1.0 = 2.905 mm; the
        // courtyard adds 0.25 mm all round.
        double cX = bodyWidth / 2.0 + padW / 2.0 + 0.3;
        AddRectGraphic(fp, LayerId.FSilkS, -cX, -cY, cX, cY, 120_000);

        // Courtyard
        AddRectGraphic(fp, LayerId.FCrtYd, -cX - 0.25, -cY - 0.25, cX + 0.25, cY + 0.25, 50_000);

        return fp;
    }

    /// <summary>
    /// A pinCount below 3 becomes 3. Pads are 1.0 x 0.6 mm with column centres at ±1.1 mm, and both
    /// outlines have fixed sizes whatever the pin count.
    /// </summary>
    private static Footprint BuildSotFootprint(string name, int pinCount)
    {
        int n = Math.Max(pinCount, 3);
        var fp = new Footprint { LibraryId = name, Reference = "REF**", Value = name };

        // SOT-23: pins on left (two) and right (one)
        double pitch = 0.95;
        double padW = 1.0;
        double padH = 0.6;

        // Three-pin case: pins 1 and 2 on the left at y = -0.95 and +0.95, and pin 3 alone on the
        // right at y = 0.
        if (n == 3)
        {
            // Left: pin 1 (top), pin 2 (bottom); right: pin 3
            fp.Pads.Add(BuildSmdPad("1", -1.1, -pitch, padW, padH));
            fp.Pads.Add(BuildSmdPad("2", -1.1, pitch, padW, padH));
            fp.Pads.Add(BuildSmdPad("3", 1.1, 0.0, padW, padH));
        }
        else
        {
            // SOT-23 with more pins: standard 6-pin or 8-pin
            int leftCount = (n + 1) / 2;
            // The left column takes the odd extra pin and is numbered from 1 starting at the top.
            int rightCount = n - leftCount;
            for (int i = 0; i < leftCount; i++)
            {
                double y = (i - (leftCount - 1) / 2.0) * pitch;
                fp.Pads.Add(BuildSmdPad((i + 1).ToString(CultureInfo.InvariantCulture), -1.1, y, padW, padH));
            }
            for (int i = 0; i < rightCount; i++)
            {
                double y = (i - (rightCount - 1) / 2.0) * pitch;
                // Right column numbers count down from n. For n = 6 the right pads at y = -0.95, 0
                // and 0.95 are 6, 5 and 4, so numbering runs down the left and back up the right.
                fp.Pads.Add(BuildSmdPad((n - i).ToString(CultureInfo.InvariantCulture), 1.1, y, padW, padH));
            }
        }

        // Silkscreen and courtyard
        AddRectGraphic(fp, LayerId.FSilkS, -1.7, -1.5, 1.7, 1.5, 120_000);
        AddRectGraphic(fp, LayerId.FCrtYd, -2.0, -1.8, 2.0, 1.8, 50_000);

        return fp;
    }

    /// <summary>
    /// Two 1.6 mm through-hole pads on 0.8 mm drills at x = ±1.27 mm. The silkscreen reaches 1.0 mm
    /// past each pad centre (±2.27 by ±1.0 mm) and the courtyard 1.5 mm (±2.77 by ±1.5 mm).
    /// </summary>
    private static Footprint BuildThtTwoPinFootprint(string name)
    {
        double pitch = 2.54;
        double padDia = 1.6;
        double drillDia = 0.8;

        var fp = new Footprint
        {
            LibraryId = name,
            Reference = "REF**",
            Value = name,
            Pads =
            {
                BuildPthPad("1", -pitch / 2, 0.0, padDia, drillDia),
                BuildPthPad("2", pitch / 2, 0.0, padDia, drillDia),
            }
        };

        AddRectGraphic(fp, LayerId.FSilkS, -pitch / 2 - 1.0, -1.0, pitch / 2 + 1.0, 1.0, 120_000);
        AddRectGraphic(fp, LayerId.FCrtYd, -pitch / 2 - 1.5, -1.5, pitch / 2 + 1.5, 1.5, 50_000);

        return fp;
    }

    /// <summary>
    /// At least one pad; all pads are round through-hole pads on a 2.54 mm pitch.
    /// </summary>
    private static Footprint BuildSipFootprint(string name, int pinCount)
    {
        int n = Math.Max(pinCount, 1);
        double pitch = 2.54;
        double padDia = 1.6;
        double drillDia = 0.8;

        var fp = new Footprint { LibraryId = name, Reference = "REF**", Value = name };

        for (int i = 0; i < n; i++)
        {
            // Pads run along the X axis at y = 0, and the value computed here is passed as the x
            // coordinate. For n = 4 the pads are at x = -3.81, -1.27, 1.27 and 3.81.
            double y = (i - (n - 1) / 2.0) * pitch;
            fp.Pads.Add(BuildPthPad((i + 1).ToString(CultureInfo.InvariantCulture), y, 0.0, padDia, drillDia));
        }

        // Silkscreen and courtyard
        double cY = (n - 1) * pitch / 2.0 + 1.5;
        // cY serves as the horizontal half-length here: for n = 4 the silkscreen spans x ±5.31 and
        // y ±1.5 mm, and the courtyard is 0.25 mm larger on each side.
        AddRectGraphic(fp, LayerId.FSilkS, -cY, -1.5, cY, 1.5, 120_000);
        AddRectGraphic(fp, LayerId.FCrtYd, -cY - 0.25, -1.75, cY + 0.25, 1.75, 50_000);

        return fp;
    }

    // ================================================================
    // Pad / graphic helpers
    // ================================================================

    private static Pad BuildSmdPad(string number, double xMm, double yMm, double wMm, double hMm)
    {
        // Every SMD pad from the builders is a round rectangle with a 0.25 radius ratio on front
        // copper, paste and mask. The size in millimetres becomes the front copper shape size in
        // PCB units.
        return new Pad
        {
            Number = number,
            AbsolutePosition = PcbMm(xMm, yMm),
            Attribute = PadMountType.Smd,
            Padstack =
            {
                Layers = LayerSet.Of(LayerId.FCu, LayerId.FPaste, LayerId.FMask),
                CopperLayers =
                {
                    [LayerId.FCu] = new CopperLayerProps
                    {
                        Shape = new ShapeProps { Shape = PadShape.RoundRect, Size = PcbMm(wMm, hMm), RoundRectRadiusRatio = 0.25 },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Round through-hole pad on both copper layers and both mask layers, with a round drill of the
    /// given diameter; only the front copper entry carries the pad shape.
    /// </summary>
    private static Pad BuildPthPad(string number, double xMm, double yMm, double padDiaMm, double drillDiaMm)
    {
        // 1.6 mm becomes 1_600_000 units, used for both width and height.
        long padDia = (long)(padDiaMm * PcbIuPerMm);
        return new Pad
        {
            Number = number,
            AbsolutePosition = PcbMm(xMm, yMm),
            Attribute = PadMountType.Pth,
            Padstack =
            {
                Layers = LayerSet.Of(LayerId.FCu, LayerId.BCu, LayerId.FMask, LayerId.BMask),
                Drill = new DrillProps
                {
                    Shape = PadDrillShape.Circle,
                    Size = new Vector2L((long)(drillDiaMm * PcbIuPerMm), (long)(drillDiaMm * PcbIuPerMm)),
                },
                CopperLayers =
                {
                    [LayerId.FCu] = new CopperLayerProps
                    {
                        Shape = new ShapeProps { Shape = PadShape.Circle, Size = new Vector2L(padDia, padDia) },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Maps the free-text type and shape words from add_footprint_pad case-insensitively.
    /// Unrecognised words default to SMD and round rectangle, e.g. "tht" becomes an SMD pad.
    /// </summary>
    private static Pad BuildPad(string number, double xMm, double yMm,
        string type, string shape, double wMm, double hMm, double drillMm)
    {
        var attrType = type.ToLowerInvariant() switch
        {
            "smd" => PadMountType.Smd,
            "pth" => PadMountType.Pth,
            "npth" => PadMountType.Npth,
            _ => PadMountType.Smd,
        };
        var padShape = shape.ToLowerInvariant() switch
        {
            "circle" => PadShape.Circle,
            "rect" or "rectangle" => PadShape.Rectangle,
            "oval" => PadShape.Oval,
            "roundrect" or "round_rect" => PadShape.RoundRect,
            _ => PadShape.RoundRect,
        };

        // SMD pads get front copper, paste and mask; PTH and NPTH pads both get copper and mask on
        // front and back.
        var layers = attrType == PadMountType.Smd
            ? LayerSet.Of(LayerId.FCu, LayerId.FPaste, LayerId.FMask)
            : LayerSet.Of(LayerId.FCu, LayerId.BCu, LayerId.FMask, LayerId.BMask);

        var pad = new Pad
        {
            Number = number,
            AbsolutePosition = PcbMm(xMm, yMm),
            Attribute = attrType,
            Padstack =
            {
                Layers = layers,
                CopperLayers =
                {
                    [LayerId.FCu] = new CopperLayerProps
                    {
                        Shape = new ShapeProps { Shape = padShape, Size = PcbMm(wMm, hMm), RoundRectRadiusRatio = padShape == PadShape.RoundRect ? 0.25 : 0.0 },
                    },
                },
            },
        };

        // A drill is attached only to plated or non-plated through-hole pads with a positive
        // diameter. A pth pad with drillMm 0 keeps whatever drill its Padstack starts with.
        if ((attrType == PadMountType.Pth || attrType == PadMountType.Npth) && drillMm > 0)
        {
            pad.Padstack.Drill = new DrillProps
            {
                Shape = PadDrillShape.Circle,
                Size = new Vector2L((long)(drillMm * PcbIuPerMm), (long)(drillMm * PcbIuPerMm)),
            };
        }

        return pad;
    }

    /// <summary>
    /// Adds an axis-aligned rectangle outline from corners in millimetres; the stroke width is
    /// already in PCB units, e.g. 120_000 for 0.12 mm.
    /// </summary>
    private static void AddRectGraphic(Footprint fp, LayerId layer,
        double x1, double y1, double x2, double y2, long strokeWidth)
    {
        fp.Graphics.Add(new Shape
        {
            ShapeType = ShapeType.Rectangle,
            Layer = layer,
            StrokeWidth = strokeWidth,
            AbsoluteStart = PcbMm(x1, y1),
            AbsoluteEnd = PcbMm(x2, y2),
        });
    }

    /// <summary>
    /// The cast truncates toward zero rather than rounding: 0.00015 mm times 10000 is 1.5, which
    /// becomes 1.
    /// </summary>
    private static Vector2L SchMm(double x, double y) =>
        new((long)(x * SchIuPerMm), (long)(y * SchIuPerMm));

    /// <summary>
    /// Same truncation at PCB scale: 0.0000015 mm gives 1.5, which becomes 1, and -0.0000005 mm
    /// gives 0.
    /// </summary>
    private static Vector2L PcbMm(double x, double y) =>
        new((long)(x * PcbIuPerMm), (long)(y * PcbIuPerMm));

    // Delegate to the shared factory (the single place that builds created LibSymbols).
    private static LibSymbolPin MakePin(string number, string name, Vector2L pos,
        double orientation, long length,
        PinElectricalType elecType = PinElectricalType.Passive) =>
        CreatedSymbolFactory.MakePin(number, name, pos, orientation, length, elecType);

    /// <summary>
    /// Forwarded unchanged to the shared factory; callers pass the pin number string as the
    /// fallback.
    /// </summary>
    private static string PinName(string[] names, int index, string fallback) =>
        CreatedSymbolFactory.PinName(names, index, fallback);

    /// <summary>
    /// Accepts both underscore and run-together spellings such as "power_in" and "powerin".
    /// Matching is case-insensitive, and unknown words become Passive rather than an error.
    /// </summary>
    private static PinElectricalType ParsePinElectricalType(string s) =>
        s.ToLowerInvariant() switch
        {
            "input" => PinElectricalType.Input,
            "output" => PinElectricalType.Output,
            "bidirectional" or "bidi" => PinElectricalType.Bidirectional,
            "passive" => PinElectricalType.Passive,
            "powerin" or "power_in" => PinElectricalType.PowerIn,
            "powerout" or "power_out" => PinElectricalType.PowerOut,
            "unspecified" => PinElectricalType.Unspecified,
            "open_collector" => PinElectricalType.OpenCollector,
            "open_emitter" => PinElectricalType.OpenEmitter,
            "tristate" or "tri_state" => PinElectricalType.TriState,
            "free" => PinElectricalType.Free,
            "not_connected" or "nc" => PinElectricalType.NotConnected,
            _ => PinElectricalType.Passive,
        };

    /// <summary>
    /// Dots are removed before lower-casing, so "F.SilkS" is matched as "fsilks" and "B.Fab" as
    /// "bfab". Any unrecognised layer name becomes front silkscreen.
    /// </summary>
    private static LayerId ParseFootprintLayer(string s) =>
        s.Replace(".", "").ToLowerInvariant() switch
        {
            "fsilks" or "f.silks" or "f_silks" or "front_silk" => LayerId.FSilkS,
            "bsilks" or "b.silks" or "b_silks" => LayerId.BSilkS,
            "fcrtyd" or "f.crtyd" or "f_crtyd" => LayerId.FCrtYd,
            "bcrtyd" or "b.crtyd" or "b_crtyd" => LayerId.BCrtYd,
            "ffab" or "f.fab" or "f_fab" => LayerId.FFab,
            "bfab" or "b.fab" or "b_fab" => LayerId.BFab,
            _ => LayerId.FSilkS,
        };

    /// <summary>
    /// Walks back over the trailing digits: for "dip14", i stops at index 2, the 'p', and "14" is
    /// parsed.
    /// </summary>
    private static int ParseTrailingInt(string s, int fallback)
    {
        int i = s.Length - 1;
        while (i >= 0 && char.IsDigit(s[i])) i--;
        // With no trailing digits, i stays at Length - 1 and the fallback is returned, as for
        // "dip" or "sip_". Digits too large for an int fail TryParse and also give the fallback.
        return i < s.Length - 1 && int.TryParse(s.AsSpan(i + 1), out var val) ? val : fallback;
    }

    // ================================================================
    // File I/O
    // ================================================================

    private static void SaveSymbolToFile(LibSymbol symbol, string path)
    {
        // Merges rather than overwrites. An existing file is parsed, a symbol with the same exact
        // name is replaced in place or else this one is appended, and the whole library is written
        // back.
        SymbolLibrary lib;
        if (File.Exists(path))
        {
            lib = KicadSymLibParser.ParseFile(path);
            int idx = lib.Symbols.FindIndex(s => s.Name == symbol.Name);
            if (idx >= 0) lib.Symbols[idx] = symbol;
            else lib.Symbols.Add(symbol);
        }
        else
        {
            // A new file gets a fixed format version and generator name, with this symbol as its
            // only entry.
            lib = new SymbolLibrary { FormatVersion = 20241209, Generator = "TorlaVo" };
            lib.Symbols.Add(symbol);
        }
        KicadSymLibSerializer.SerializeToFile(lib, path);
    }

    /// <summary>
    /// Success replies are JSON objects with status "ok" and a message for the agent.
    /// </summary>
    private static string Ok(string message) =>
        JsonSerializer.Serialize(new { status = "ok", message }, s_jsonOptions);

    /// <summary>
    /// Validation failures return this reply instead of throwing, so the agent can read the message
    /// and try again.
    /// </summary>
    private static string Error(string message) =>
        JsonSerializer.Serialize(new { status = "error", message }, s_jsonOptions);
}
