/*
 * Writes a minimal KiCad schematic with one regulator and two loads, loads it through
 * SchematicHierarchyLoader, and checks that PowerRequirementsTools reports and saves the power
 * tree. RefreshPowerRequirementsAsync returns a JSON summary of rails and loads, including where
 * each load's current came from. GetPowerRequirements then reads the saved requirements back.
 * Sheet builds the schematic text so that each pin's net comes from a label placed exactly on that
 * pin's connection point, so the sheet needs no wires.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using TorlaVo.AI.Specialists.Tools;
using TorlaVo.Core.IO;
using Xunit;

namespace TorlaVo.Tests.AI;

public class PowerRequirementsToolsTests
{
    [Fact]
    public async Task Refresh_reads_the_power_tree_from_the_design_saves_it_and_leaves_an_unknown_current_missing()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-power-").FullName;
        try
        {
            // U1 regulates +5V down to +3V3; U2 (Current annotation 20mA) and U3 (no figure) draw from +3V3.
            var path = Path.Combine(dir, "design.kicad_sch");
            File.WriteAllText(path, Sheet(
                ("T:REG", "U1", "REG", null, 50, 50, [("1", "+5V"), ("2", "+3V3"), ("3", "GND")]),
                ("T:LOAD", "U2", "SENSOR", "20mA", 80, 50, [("1", "+3V3"), ("2", "GND")]),
                ("T:LOAD", "U3", "RADIO", null, 100, 50, [("1", "+3V3"), ("2", "GND")])));
            // The first delegate gives the project directory the tools work in. The second loads
            // the hierarchy from the written sheet each time it is called.
            var tools = new PowerRequirementsTools(() => dir, () => SchematicHierarchyLoader.LoadHierarchy(path));

            using var refreshed = JsonDocument.Parse(await tools.RefreshPowerRequirementsAsync());

            var root = refreshed.RootElement;
            // Expects one rail (+3V3) and two loads (U2 and U3, because U1 is the converter). One
            // load is resolved from its Current annotation and one has no figure.
            Assert.Equal((1, 2, 1, 1), (root.GetProperty("railCount").GetInt32(), root.GetProperty("loadCount").GetInt32(),
                root.GetProperty("resolvedCount").GetInt32(), root.GetProperty("missingCount").GetInt32()));
            var loads = root.GetProperty("loads").EnumerateArray()
                .Select(l => (l.GetProperty("reference").GetString(), l.GetProperty("railNet").GetString(), l.GetProperty("source").GetString()))
                .ToList();
            Assert.Equal([("U2", "+3V3", "Annotation"), ("U3", "+3V3", "Missing")], loads);

            // The saved file reads back: the +5V source, the +3V3 rail, U2 at 20 mA and U3 still to ask for.
            using var stored = JsonDocument.Parse(tools.GetPowerRequirements());
            Assert.Equal(5, stored.RootElement.GetProperty("source").GetProperty("vnomV").GetDouble());
            Assert.Equal("+3V3", stored.RootElement.GetProperty("rails")[0].GetProperty("net").GetString());
            Assert.Equal(20, stored.RootElement.GetProperty("loads")[0].GetProperty("typicalMa").GetDouble(), 6);
            Assert.True(stored.RootElement.GetProperty("loads")[1].GetProperty("missing").GetBoolean());
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>
    /// Emits kicad_sch text with two library symbols, T:REG (VIN, VOUT, GND) and T:LOAD (VDD, GND),
    /// then one placed symbol per tuple and one net label per listed pin. A single counter n
    /// numbers the uuids of symbols and labels alike as two-digit suffixes 00, 01 and so on. Past
    /// 99 items the suffix widens to three digits.
    /// </summary>
    private static string Sheet(params (string Lib, string Reference, string Value, string? Current, double X, double Y, (string Pin, string Net)[] Pins)[] parts)
    {
        // Pin offsets (library coordinates, y up) of the two test symbols.
        var offsets = new Dictionary<string, double[]>
        {
            ["T:REG/1"] = [-5.08, 0, 0], ["T:REG/2"] = [5.08, 0, 180], ["T:REG/3"] = [0, -5.08, 90],
            ["T:LOAD/1"] = [0, 5.08, 270], ["T:LOAD/2"] = [0, -5.08, 90],
        };
        // Uses the invariant culture and at most three decimals, so a coordinate such as 5.08 is
        // written with a dot whatever the machine locale.
        string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        string Pin(string type, string number, string name, double[] at) =>
            $"(pin {type} line (at {F(at[0])} {F(at[1])} {F(at[2])}) (length 2.54) (name \"{name}\" (effects (font (size 1.27 1.27)))) (number \"{number}\" (effects (font (size 1.27 1.27)))))";
        var sb = new StringBuilder("(kicad_sch (version 20231120) (generator \"eeschema\") (uuid \"00000000-0000-4000-8000-000000000000\") (paper \"A4\")\n(lib_symbols\n");
        sb.Append("(symbol \"T:REG\" (in_bom yes) (on_board yes) (property \"Reference\" \"U\" (at 0 0 0)) (property \"Value\" \"REG\" (at 0 0 0)) (symbol \"REG_1_1\" ")
          .Append(Pin("power_in", "1", "VIN", offsets["T:REG/1"])).Append(Pin("power_out", "2", "VOUT", offsets["T:REG/2"]))
          .Append(Pin("power_in", "3", "GND", offsets["T:REG/3"])).Append("))\n");
        sb.Append("(symbol \"T:LOAD\" (in_bom yes) (on_board yes) (property \"Reference\" \"U\" (at 0 0 0)) (property \"Value\" \"LOAD\" (at 0 0 0)) (symbol \"LOAD_1_1\" ")
          .Append(Pin("power_in", "1", "VDD", offsets["T:LOAD/1"])).Append(Pin("power_in", "2", "GND", offsets["T:LOAD/2"])).Append("))\n)\n");
        var n = 0;
        foreach (var part in parts)
        {
            sb.Append(CultureInfo.InvariantCulture, $"(symbol (lib_id \"{part.Lib}\") (at {F(part.X)} {F(part.Y)} 0) (unit 1) (in_bom yes) (on_board yes) (uuid \"00000000-0000-4000-8000-0000000001{n++:D2}\")")
              .Append(CultureInfo.InvariantCulture, $" (property \"Reference\" \"{part.Reference}\" (at {F(part.X)} {F(part.Y)} 0)) (property \"Value\" \"{part.Value}\" (at {F(part.X)} {F(part.Y)} 0))");
            // Only parts given a Current value get the Current property, which is what makes U2 an
            // Annotation load. U3 has none and stays Missing.
            if (part.Current is not null)
                sb.Append(CultureInfo.InvariantCulture, $" (property \"Current\" \"{part.Current}\" (at {F(part.X)} {F(part.Y)} 0))");
            sb.Append(")\n");
            foreach (var (pin, net) in part.Pins)
            {
                // The label goes at the pin's point in sheet space. x adds the library offset and
                // y subtracts it, since library y points up and sheet y points down. This works
                // only because every symbol is placed at angle 0. For U1 at (50, 50), pin 3 at (0,
                // -5.08) gets its label at (50, 55.08).
                var at = offsets[part.Lib + "/" + pin];
                sb.Append(CultureInfo.InvariantCulture, $"(label \"{net}\" (at {F(part.X + at[0])} {F(part.Y - at[1])} 0) (uuid \"00000000-0000-4000-8000-0000000002{n++:D2}\"))\n");
            }
        }
        return sb.Append(")\n").ToString();
    }
}
