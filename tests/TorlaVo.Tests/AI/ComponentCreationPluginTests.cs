/*
 * Checks that ComponentCreationPlugin writes its symbol and footprint files into the directory its
 * delegate returns, puts the requested value into the symbol, and draws an SMD passive's
 * silkscreen clear of the pads.
 */
using TorlaVo.AI.Plugins;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using Xunit;

namespace TorlaVo.Tests.AI;

public class ComponentCreationPluginTests
{
    [Fact]
    public void Create_component_writes_the_requested_value_into_the_symbol()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-create-").FullName;
        // The symbol file takes the component name, R_10k.kicad_sym, and Single requires exactly
        // one symbol in it.
        new ComponentCreationPlugin(() => dir).CreateComponent("resistor", "R_10k", 2, value: "10k");

        var symbol = KicadSymLibParser.ParseFile(Path.Combine(dir, "R_10k.kicad_sym")).Symbols.Single();
        Assert.Equal("10k", symbol.Properties.Single(p => p.Name == "Value").Value);
    }

    [Fact]
    public void Save_symbol_and_footprint_put_a_relative_path_in_the_project_directory()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-create-").FullName;
        var plugin = new ComponentCreationPlugin(() => dir);
        plugin.CreateSymbol("MySym");
        // A bare file name is saved into the delegate's directory, as the two File.Exists checks
        // below confirm.
        plugin.SaveSymbol("my-relative-sym.kicad_sym");
        plugin.CreateFootprint("MyFp");
        plugin.SaveFootprint("my-relative-fp.kicad_mod");

        Assert.True(File.Exists(Path.Combine(dir, "my-relative-sym.kicad_sym")));
        Assert.True(File.Exists(Path.Combine(dir, "my-relative-fp.kicad_mod")));
    }

    [Fact]
    public void Smd_passive_silkscreen_runs_clear_of_the_pads()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-create-").FullName;
        new ComponentCreationPlugin(() => dir).CreateComponent("resistor", "R1", 2, footprintType: "0805");

        var fp = KicadModParser.Parse(File.ReadAllText(Path.Combine(dir, "R1.kicad_mod")));
        // Single requires exactly one shape on F.SilkS; silkX is the smaller absolute x of its two
        // ends, the centreline of the edge nearest the pads.
        var silk = fp.Graphics.OfType<Shape>().Single(g => g.Layer == LayerId.FSilkS);
        long silkX = Math.Min(Math.Abs(silk.AbsoluteStart.X), Math.Abs(silk.AbsoluteEnd.X));
        foreach (var pad in fp.Pads)
        {
            // The silk's inner edge, silkX minus half the stroke width, must lie farther out than
            // the pad's outer edge, its |x| plus half its front-copper width.
            var size = pad.Padstack.CopperLayers[LayerId.FCu].Shape.Size;
            // The silk's vertical edges lie outside each pad's copper, not across it.
            Assert.True(silkX - silk.StrokeWidth / 2 > Math.Abs(pad.AbsolutePosition.X) + size.X / 2);
        }
    }
}
