using TorlaVo.AI.Ir;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.AI.Ir.Quality;
using TorlaVo.Core.Erc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;
using Xunit;

using static TorlaVo.Tests.AI.DebianSymbols;

namespace TorlaVo.Tests.AI;

public class SchematicCompileTests
{
    [Fact]
    public async Task A_divider_compiles_into_a_framed_sheet_whose_wires_join_the_designed_pins()
    {
        var project = Path.Combine(Path.GetTempPath(), "torlavo-render-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            var library = await DebianSymbols.LibraryAsync(project, "Device", "power");

            var design = new BoardDesign { Title = "Divider" };
            design.Parts.Add(Part("R1", "10k", "Device:R", ("1", "+5V"), ("2", "VOUT")));
            design.Parts.Add(Part("R2", "10k", "Device:R", ("1", "VOUT"), ("2", "GND")));
            design.Parts.Add(Part("#FLG1", "PWR_FLAG", "power:PWR_FLAG", ("1", "+5V")));
            design.Nets.UnionWith(["+5V", "VOUT", "GND"]);
            design.PowerNets.AddRange(["+5V", "GND"]);
            design.RequiredSymbolLibIds.AddRange(["power:+5V", "power:GND"]);
            var result = await SchematicGenerator.CompileSchematicIntoProjectAsync(project, "divider", design, library);

            Assert.Equal(Path.Combine(project, "divider.kicad_sch"), result.SchematicPath);
            Assert.Equal(2, result.SymbolsPlaced);
            Assert.DoesNotContain(result.Warnings, w => w.StartsWith("LAYOUT:", StringComparison.Ordinal));
            var read = KicadSchParser.ParseFile(result.SchematicPath);
            Assert.Equal(result.ReparsedSymbolCount, read.Symbols.Count);
            Assert.Equal("A4", read.Paper);
            Assert.Equal(["#FLG1", "R1", "R2"], read.Symbols.Select(s => s.Reference).Where(r => !r.StartsWith("#PWR"))
                .Order(StringComparer.Ordinal));
            var geometry = SchematicGeometry.Build(read);
            Assert.All(read.Symbols, s => Assert.True(geometry.SheetFrame.Contains(geometry.SymbolGraphicalBodyBox(s)), s.Reference));
            // Every resistor pin sits on the net the design gave it, joined by the written wires.
            var report = SemanticConnectivityChecker.Check(SemanticConnectivityExpectation.FromDesign(design),
                SchematicNetGraph.Build(read));
            Assert.True(report.IsConsistent, string.Join("; ", report.Mismatches));
            // A dangling wire end is refused.
            read.Wires.Add(new SchWire { Start = new(0, 0), End = new(25_400, 0) });
            Assert.Throws<SchematicCompilerContractException>(() => SchematicCompiler.VerifyWireEndpointsAnchored(read));

            // A part whose symbol no library holds: the load warns and the layout refuses it by name.
            design.Parts.Add(Part("R3", "1k", "Device:NoSuchResistor", ("1", "VOUT"), ("2", "GND")));
            var refused = await Assert.ThrowsAsync<SchematicCompilerContractException>(() =>
                SchematicGenerator.CompileSchematicIntoProjectAsync(project, "divider", design, library));
            Assert.Contains("Device:NoSuchResistor", refused.Message, StringComparison.Ordinal);
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }

    [Fact]
    public async Task The_demo_shield_compiles_into_a_sheet_that_reads_back_with_its_parts()
    {
        var design = BoardDesignAssembler.AssembleDemoShield();
        // Debian's KiCad 6 symbols lack the relay driver's MMBT2222A; the MMBT3904 they hold has its SOT-23 pinout.
        var parts = design.Parts.Select(p => p.SymbolLibId != "Transistor_BJT:MMBT2222A" ? p : new DesignPart
        {
            RefDes = p.RefDes, Value = "MMBT3904", SymbolLibId = "Transistor_BJT:MMBT3904", FootprintLibId = p.FootprintLibId,
            BlockInstance = p.BlockInstance, PinNets = p.PinNets,
        }).ToList();
        design.Parts.Clear();
        design.Parts.AddRange(parts);
        var project = Path.Combine(Path.GetTempPath(), "torlavo-shield-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            var library = await DebianSymbols.LibraryAsync(project, [.. design.Parts.Select(p => p.SymbolLibId).Concat(design.RequiredSymbolLibIds)
                .Select(id => id[..id.IndexOf(':')]).Distinct(StringComparer.Ordinal)]);

            var result = await SchematicGenerator.CompileSchematicIntoProjectAsync(project, "shield", design, library);

            // No planned wire runs over a pin it does not serve (the RS-485 B line once crossed its cap's GND symbol).
            Assert.DoesNotContain(result.Warnings, w => w.StartsWith("PLAN: wire interior", StringComparison.Ordinal)
                && w.Contains("passes over pin", StringComparison.Ordinal));
            var read = KicadSchParser.ParseFile(result.SchematicPath);
            // Every designed part but the power flags (one the LDO's output makes needless) is drawn.
            Assert.Equal(design.Parts.Select(p => p.RefDes).Where(r => !r.StartsWith('#')).Order(StringComparer.Ordinal),
                read.Symbols.Select(s => s.Reference).Where(r => !r.StartsWith('#')).Order(StringComparer.Ordinal));
            // Every designed pin sits on its designed net, split from none and merged with none.
            var report = SemanticConnectivityChecker.Check(SemanticConnectivityExpectation.FromDesign(design),
                SchematicNetGraph.Build(read));
            Assert.True(report.IsConsistent, string.Join("; ", report.Mismatches.Select(m => m.Message)));
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }

    [Fact]
    public void A_drawing_takes_the_smallest_ladder_page_it_fits_or_the_intent_paper_with_a_warning()
    {
        // 406.4 mm of wire does not fit A3's frame once the margins are kept: the ladder gives A2.
        var sheet = new Schematic();
        sheet.Wires.Add(new SchWire { Start = new(-1_016_000, 508_000), End = new(3_048_000, 508_000) });
        var warnings = new List<string>();
        SchematicCompiler.NormalizeIntoFrame(sheet, warnings, false, SchematicCompilerBuildRuntime.DefaultPageSelection(),
            null, CancellationToken.None);
        Assert.Equal("A2", sheet.Paper);
        Assert.Empty(warnings);
        // The drawing is moved, on the 2.54 mm grid, to the frame's top left, inside the 15 mm margin.
        Assert.Equal(new TorlaVo.Core.Geometry.Vector2L(152_400, 152_400), sheet.Wires[0].Start);

        // An intent that asks for A4 keeps A4 and says the drawing overflows it.
        SchematicCompiler.NormalizeIntoFrame(sheet, warnings, false, SchematicCompilerBuildRuntime.DefaultPageSelection(),
            new TorlaVo.AI.Ir.Intent.PaperHint("A4", false), CancellationToken.None);
        Assert.Equal("A4", sheet.Paper);
        Assert.Contains(warnings, w => w.Contains("does not fit page A4", StringComparison.Ordinal));
    }

    [Fact]
    public void A_root_sheet_numbers_its_child_sheets_from_page_2()
    {
        var root = TorlaVo.AI.Ir.Hierarchy.RootSheetBuilder.Build(
            [("power", new Schematic()), ("mcu", new Schematic())],
            new Dictionary<string, TorlaVo.AI.Ir.Hierarchy.NetScope>(), "board");

        Assert.Equal("1", Assert.Single(root.SheetInstances).Page);
        Assert.Equal(["2", "3"], root.Sheets.Select(s => Assert.Single(s.Instances).Page));
    }
}
