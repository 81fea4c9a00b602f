using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Quality;
using TorlaVo.Core.Erc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SchematicRenderTests
{
    private static DesignPart Part(string refDes, string value, string symbol, params (string Pin, string Net)[] pins)
    {
        var part = new DesignPart
        {
            RefDes = refDes, Value = value, SymbolLibId = symbol, FootprintLibId = "", BlockInstance = "DIV",
        };
        foreach (var (pin, net) in pins)
            part.PinNets[pin] = net;
        return part;
    }

    [Fact]
    public async Task A_planned_divider_renders_into_a_framed_sheet_whose_wires_join_the_designed_pins()
    {
        var project = Path.Combine(Path.GetTempPath(), "torlavo-render-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            File.WriteAllText(Path.Combine(project, "sym-lib-table"), "(sym_lib_table"
                + string.Concat(new[] { "Device", "power" }.Select(nick =>
                    $" (lib (name \"{nick}\")(type \"KiCad\")(uri \"/usr/share/kicad/symbols/{nick}.kicad_sym\")(options \"\")(descr \"\"))"))
                + ")");
            var library = new LibraryService();
            library.Configure(project, project);
            await library.ScanLibrariesAsync();

            var design = new BoardDesign { Title = "Divider" };
            design.Parts.Add(Part("R1", "10k", "Device:R", ("1", "+5V"), ("2", "VOUT")));
            design.Parts.Add(Part("R2", "10k", "Device:R", ("1", "VOUT"), ("2", "GND")));
            design.Parts.Add(Part("#FLG1", "PWR_FLAG", "power:PWR_FLAG", ("1", "+5V")));
            design.Nets.UnionWith(["+5V", "VOUT", "GND"]);
            design.PowerNets.AddRange(["+5V", "GND"]);
            design.RequiredSymbolLibIds.AddRange(["power:+5V", "power:GND"]);
            var sheet = new Schematic { Title = "Divider" };
            var warnings = new List<string>();
            var loaded = await SchematicCompiler.LoadSymbolsAsync(design, library, sheet, warnings);
            var uuids = new SchematicUuidSession(Guid.Parse("0f8e2b36-62a4-4f55-8a5c-5a31a1f0c0de"), "test");
            var plan = new ConnectorAnchoredLayoutPlanner(new LibSymbolPinGeometry(loaded, uuids)).Plan(design);
            var boxes = new List<(string, TorlaVo.Core.Geometry.Box2L)>();
            var path = "/" + sheet.Uuid.ToString("D");

            var (symbols, nets) = SchematicCompiler.RenderPlan(sheet, plan, loaded, path, "divider", warnings, boxes, uuids,
                CancellationToken.None);
            SchematicCompiler.PlacePowerFlags(sheet, design, loaded, SchematicCompiler.ComputePowerOutputNets(design, loaded),
                path, "divider", warnings, uuids, CancellationToken.None);
            SchematicCompiler.NormalizeIntoFrame(sheet, warnings, false, SchematicCompilerBuildRuntime.DefaultPageSelection(),
                null, CancellationToken.None);
            SchematicCompiler.VerifyLayout(boxes, sheet, warnings);
            SchematicCompiler.VerifyWireEndpointsAnchored(sheet);

            Assert.Equal(2, symbols);
            Assert.True(nets >= 1);
            Assert.DoesNotContain(warnings, w => w.StartsWith("LAYOUT:", StringComparison.Ordinal));
            var file = Path.Combine(project, "divider.kicad_sch");
            KicadSchSerializer.SerializeToFile(sheet, file);
            var read = KicadSchParser.ParseFile(file);
            Assert.Equal("A4", read.Paper);
            Assert.Equal(["#FLG1", "R1", "R2"], read.Symbols.Select(s => s.Reference).Where(r => !r.StartsWith("#PWR"))
                .Order(StringComparer.Ordinal));
            var geometry = SchematicGeometry.Build(read);
            var frame = geometry.SheetFrame;
            Assert.All(read.Symbols, s => Assert.True(frame.Contains(geometry.SymbolGraphicalBodyBox(s)), s.Reference));
            // Every resistor pin sits on the net the design gave it, joined by the written wires.
            var report = SemanticConnectivityChecker.Check(SemanticConnectivityExpectation.FromDesign(design),
                SchematicNetGraph.Build(read));
            Assert.True(report.IsConsistent, string.Join("; ", report.Mismatches));
            // A dangling wire end is refused.
            read.Wires.Add(new SchWire { Start = new(0, 0), End = new(25_400, 0) });
            Assert.Throws<SchematicCompilerContractException>(() => SchematicCompiler.VerifyWireEndpointsAnchored(read));
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }
}
