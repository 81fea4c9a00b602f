/*
 * Tests how a design's symbols load from Debian's KiCad symbol libraries into a temporary project.
 * Loaded symbols come back flattened, keyed by library id in part order, and are also stored in
 * the sheet's library symbols. A symbol that cannot be found produces a warning. Power-output pins
 * decide which nets count as driven rails. Each test creates its project folder under the temp
 * path and deletes it in a finally block.
 */
using TorlaVo.AI.Ir;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SchematicCompilerTests
{

    /// <summary>
    /// Builds a design part whose value repeats its reference, with no footprint and block B1, and
    /// maps each given pin to its net; if a pin is given twice, the last net wins.
    /// </summary>
    private static DesignPart Part(string refDes, string symbol, params (string Pin, string Net)[] pins)
    {
        var part = new DesignPart
        {
            RefDes = refDes, Value = refDes, SymbolLibId = symbol, FootprintLibId = "", BlockInstance = "B1",
        };
        foreach (var (pin, net) in pins)
            part.PinNets[pin] = net;
        return part;
    }

    [Fact]
    public async Task Design_symbols_load_flattened_from_the_kicad_libraries_and_a_regulator_output_drives_its_rail()
    {
        // A GUID in N form gives each run its own folder, so runs do not share files.
        var project = Path.Combine(Path.GetTempPath(), "torlavo-compiler-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            var library = await DebianSymbols.LibraryAsync(project, "Regulator_Linear", "Device");

            var design = new BoardDesign();
            // The 3.3 V part extends ADP7142ARDZ in the library: its pins come from the parent.
            design.Parts.Add(Part("U1", "Regulator_Linear:ADP7142ARDZ-3.3", ("VOUT", "+3V3"), ("VIN", "+5V"), ("GND", "GND")));
            design.Parts.Add(Part("R1", "Device:R", ("1", "+3V3"), ("2", "LED_A")));
            // No library holds this symbol, so the load should warn and leave it out of the
            // result.
            design.Parts.Add(Part("U2", "Device:NoSuchRegulator", ("1", "+5V")));
            var sheet = new Schematic();
            var warnings = new List<string>();

            var loaded = await SchematicCompiler.LoadSymbolsAsync(design, library, sheet, warnings);

            // The keys follow the order of the parts, and the unknown symbol has no entry.
            Assert.Equal(["Regulator_Linear:ADP7142ARDZ-3.3", "Device:R"], loaded.Keys);
            // The loader stores the very same instance in the sheet's library symbols, not a copy.
            Assert.Same(loaded["Device:R"], sheet.LibSymbols["Device:R"]);
            var regulator = loaded["Regulator_Linear:ADP7142ARDZ-3.3"];
            // Extends is null after loading, so the parent's pins have been merged into the
            // derived symbol.
            Assert.Null(regulator.Extends);
            Assert.Contains(SchematicCompiler.EnumeratePins(regulator), pin => pin.Name == "VOUT" && pin.ElectricalType == PinElectricalType.PowerOut);
            Assert.Contains(warnings, warning => warning.Contains("Device:NoSuchRegulator", StringComparison.Ordinal));

            // Only the regulator's power-output pin drives a rail; a passive or a power input does not.
            Assert.Equal(["+3V3"], SchematicCompiler.ComputePowerOutputNets(design, loaded));
            // The driver comes back as the reference and a pin number, "1" here, rather than the
            // pin name VOUT that the design uses to key the net.
            Assert.Equal(("U1", "1"), SchematicCompiler.FindPowerOutputDriver(design, loaded, "+3V3"));
            // +5V reaches only the regulator's input, so it has no driver and the result is null.
            Assert.Null(SchematicCompiler.FindPowerOutputDriver(design, loaded, "+5V"));
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }
}

public class DemoShieldSymbolTests
{
    [Fact]
    public async Task The_demo_shield_loads_from_the_kicad_6_libraries_but_the_relay_driver_transistor_they_lack()
    {
        var design = BoardDesignAssembler.AssembleDemoShield();
        var project = Path.Combine(Path.GetTempPath(), "torlavo-demo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            // Takes the nickname before the colon of every part symbol id and required symbol id,
            // once each, so only the needed libraries are fetched.
            var nicknames = design.Parts.Select(part => part.SymbolLibId).Concat(design.RequiredSymbolLibIds)
                .Select(id => id[..id.IndexOf(':')]).Distinct(StringComparer.Ordinal);
            var library = await DebianSymbols.LibraryAsync(project, [.. nicknames]);
            var sheet = new Schematic();
            var warnings = new List<string>();

            var loaded = await SchematicCompiler.LoadSymbolsAsync(design, library, sheet, warnings);

            // Debian's KiCad 6 symbols have no MMBT2222A; the shield's relay driver names it, and the
            // loader reports it and leaves it out. Every other symbol loads.
            var missing = Assert.Single(warnings);
            Assert.Contains("Transistor_BJT:MMBT2222A", missing, StringComparison.Ordinal);
            // The transistor's parts are excluded; every other part's symbol id must be a key of
            // the loaded map.
            Assert.All(design.Parts.Where(part => part.SymbolLibId != "Transistor_BJT:MMBT2222A"),
                part => Assert.True(loaded.ContainsKey(part.SymbolLibId), part.SymbolLibId));
            // The shield's 3.3 V rail comes from its LDO's power output, so it needs no PWR_FLAG.
            Assert.Contains("+3V3", SchematicCompiler.ComputePowerOutputNets(design, loaded));
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }
}
