/*
 * Tests replacing a generic regulator placeholder in a BoardDesign with a concrete regulator and
 * its support capacitors. FixedLibrarySource hands RegulatorMaterializer one library symbol for
 * every request, so the test controls which pinout the materializer sees. The same job is run
 * twice on fresh designs in a temporary project directory: once with the real AMS1117-3.3 symbol,
 * and once with a resistor symbol that must be refused.
 */
using TorlaVo.AI.Ir;
using TorlaVo.AI.Plugins;
using TorlaVo.AI.Power;
using TorlaVo.AI.Power.Materialization;
using TorlaVo.Core.Library;
using TorlaVo.Core.Power;
using TorlaVo.Core.Power.Materialization;
using TorlaVo.Core.Power.Selection;
using Xunit;

namespace TorlaVo.Tests.AI;

public class RegulatorMaterializerTests
{

    /// <summary>Resolves every request to one library symbol of the project's libraries.</summary>
    private sealed class FixedLibrarySource(LibraryService library, string libId, string footprint) : IRegulatorSymbolSource
    {
        /// <summary>
        /// Ignores the request: it always loads libId through the plugin's library loader and
        /// reports it as a library symbol with the fixed footprint. The null-forgiving operator
        /// means a missing symbol is passed on as null.
        /// </summary>
        public async Task<ResolvedSymbol> ResolveAsync(SymbolRequest request, CancellationToken cancellationToken)
        {
            var symbol = await CircuitPlugin.LibraryLoader(() => library)(libId, cancellationToken);
            return new ResolvedSymbol(symbol!, libId, footprint, SymbolOrigin.Library);
        }
    }

    private static BoardDesign GenericLdoDesign()
    {
        // The placeholder U9 has numbered pins 1 and 2 on +5V and +3V3 in block PWR;
        // materialization should replace it with named-pin parts.
        var design = new BoardDesign();
        design.Parts.Add(new DesignPart
        {
            RefDes = "U9", Value = "LDO", SymbolLibId = "Device:R", FootprintLibId = "", BlockInstance = "PWR",
            PinNets = { ["1"] = "+5V", ["2"] = "+3V3" },
        });
        return design;
    }

    /// <summary>
    /// The solution names AMS1117-3.3 with a 10 uF input capacitor and a 22 uF output capacitor.
    /// The site maps U9 to input +5V, output +3V3 and ground GND.
    /// </summary>
    private static ConverterMaterializationJob Job() => new(
        new RegulatorSolution
        {
            Reference = "U9",
            Found = true,
            Part = new RegulatorCandidate("AMS1117-3.3", ConverterKind.Ldo, false),
            Support = [new SupportComponent("C", "input capacitor", 10e-6, "10uF"), new SupportComponent("C", "output capacitor", 22e-6, "22uF")],
        },
        new ConverterSite("U9", "+5V", "+3V3", "GND", "PWR", "U9", 5.0, 3.3, 0.5));

    [Fact]
    public async Task A_selected_regulator_is_wired_by_its_library_pinout_and_a_symbol_without_the_rails_stays_generic()
    {
        // A unique directory per run, so parallel runs do not share library files; the finally
        // block removes it.
        var project = Path.Combine(Path.GetTempPath(), "torlavo-regulator-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            var library = await DebianSymbols.LibraryAsync(project, "Regulator_Linear", "Device");

            // AMS1117-3.3 extends AP1117-15 in the library: its GND/VO/VI pins come from the parent.
            var design = GenericLdoDesign();
            var warnings = await RegulatorMaterializer.MaterializeAsync(design, [Job()],
                new FixedLibrarySource(library, "Regulator_Linear:AMS1117-3.3", "Package_TO_SOT_SMD:SOT-223-3_TabPin2"), CancellationToken.None);

            // A successful replacement removes U9, wires pins by name, and adds the symbol's
            // library to RequiredSymbolLibIds.
            Assert.Empty(warnings);
            Assert.DoesNotContain(design.Parts, p => p.RefDes == "U9");
            var ic = Assert.Single(design.Parts, p => p.Value == "AMS1117-3.3");
            Assert.Equal("+5V", ic.PinNets["VI"]);
            Assert.Equal("+3V3", ic.PinNets["VO"]);
            Assert.Equal("GND", ic.PinNets["GND"]);
            // Sorting by Value puts 10uF first: the input capacitor sits across +5V and GND with
            // an 0805 footprint, and the output capacitor across +3V3 and GND with a 1206.
            var caps = design.Parts.Where(p => p.SymbolLibId == "Device:C").OrderBy(p => p.Value).ToList();
            Assert.Equal(["10uF", "22uF"], caps.Select(c => c.Value));
            Assert.Equal(["+5V", "GND"], caps[0].PinNets.Values);
            Assert.Equal("Capacitor_SMD:C_0805_2012Metric", caps[0].FootprintLibId);
            Assert.Equal(["+3V3", "GND"], caps[1].PinNets.Values);
            Assert.Equal("Capacitor_SMD:C_1206_3216Metric", caps[1].FootprintLibId);
            Assert.Contains("Regulator_Linear:AMS1117-3.3", design.RequiredSymbolLibIds);

            // A resistor offered as the regulator's symbol has no supply, output or ground pin:
            // it is refused and the generic part stays, never a guessed pinout.
            var refused = GenericLdoDesign();
            // The refusal comes back as exactly one warning, and the design keeps only the
            // untouched U9.
            var refusal = await RegulatorMaterializer.MaterializeAsync(refused, [Job()],
                new FixedLibrarySource(library, "Device:R", "Resistor_SMD:R_0603_1608Metric"), CancellationToken.None);
            var message = Assert.Single(refusal);
            Assert.Contains("rejected", message);
            Assert.Contains("no Vout pin", message);
            Assert.Equal(["U9"], refused.Parts.Select(p => p.RefDes));
        }
        finally
        {
            Directory.Delete(project, recursive: true);
        }
    }
}
