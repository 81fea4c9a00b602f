/*
 * Checks power planning on a schematic compiled from a small board design. The parts are compiled
 * into a temporary project and the sheet hierarchy is loaded back. A power tree is built with
 * currents taken from each part's Current field and then budgeted, and a decoupling plan is drawn
 * from the hierarchy and that budget. The design chains two linear regulators, +5V to +3V3 to
 * +1V8, with one microcontroller on each lower rail and a single 100nF capacitor. That lets the
 * test check converter currents, one decoupling item per IC supply pin, and which item the
 * existing capacitor already covers.
 */
using TorlaVo.AI.Ir;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using TorlaVo.Core.Power;
using TorlaVo.Core.Power.Decoupling;
using Xunit;

namespace TorlaVo.Tests.AI;

/// <summary>The demo pipeline's power planning on a compiled sheet: tree, budget, decoupling plan.</summary>
public class DemoHierarchyPipelineTests
{
    /// <summary>
    /// Works like DebianSymbols.Part but places the part in block instance PWR. A non-null current
    /// is stored as the hidden Current field, which the AnnotationCurrentLookup below reads by that
    /// name. The regulators pass null, and their output currents are checked as the sum of what
    /// they feed.
    /// </summary>
    private static DesignPart Part(string refDes, string value, string symbol, string? current, params (string Pin, string Net)[] pins)
    {
        var part = new DesignPart { RefDes = refDes, Value = value, SymbolLibId = symbol, FootprintLibId = "", BlockInstance = "PWR" };
        if (current is not null)
            part.HiddenFields["Current"] = current;
        foreach (var (pin, net) in pins)
            part.PinNets[pin] = net;
        return part;
    }

    [Fact]
    public async Task A_compiled_rail_chain_is_budgeted_from_its_loads_and_gets_one_cap_per_ic_supply_pin()
    {
        var project = Path.Combine(Path.GetTempPath(), "torlavo-power-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            var library = await DebianSymbols.LibraryAsync(project, "Device", "power", "Regulator_Linear", "MCU_Microchip_ATtiny");
            var design = new BoardDesign { Title = "Rails" };
            design.Parts.Add(Part("U1", "AMS1117-3.3", "Regulator_Linear:AMS1117-3.3", null, ("1", "GND"), ("2", "+3V3"), ("3", "+5V")));
            design.Parts.Add(Part("U2", "AMS1117-1.8", "Regulator_Linear:AMS1117-1.8", null, ("1", "GND"), ("2", "+1V8"), ("3", "+3V3")));
            design.Parts.Add(Part("U3", "ATtiny85-20S", "MCU_Microchip_ATtiny:ATtiny85-20S", "20mA", ("8", "+3V3"), ("4", "GND")));
            design.Parts.Add(Part("U4", "ATtiny85-20S", "MCU_Microchip_ATtiny:ATtiny85-20S", "50mA", ("8", "+1V8"), ("4", "GND")));
            design.Parts.Add(Part("C1", "100nF", "Device:C", null, ("1", "+3V3"), ("2", "GND")));
            design.Nets.UnionWith(["+5V", "+3V3", "+1V8", "GND"]);
            design.PowerNets.AddRange(["+5V", "+3V3", "+1V8", "GND"]);
            design.RequiredSymbolLibIds.AddRange(["power:+5V", "power:+3V3", "power:+1V8", "power:GND"]);
            var compiled = await SchematicGenerator.CompileSchematicIntoProjectAsync(project, "rails", design, library);

            // As DemoHierarchyPipeline.MaterializeAsync joins them.
            var root = SchematicHierarchyLoader.LoadHierarchy(compiled.SchematicPath);
            var budget = PowerBudgetCalculator.Analyze(PowerTreeBuilder.Build(root, new AnnotationCurrentLookup("Current")));
            var plan = DecouplingPlanner.Plan(root, budget, new HeuristicDecouplingAdvisor());

            // U1 feeds U3's 20 mA and, through the linear U2, U4's 50 mA.
            var u1 = Assert.Single(budget.Converters, c => c.Reference == "U1");
            var u2 = Assert.Single(budget.Converters, c => c.Reference == "U2");
            // U1's 0.07 A is U3's 0.02 A plus U2's 0.05 A, and U2's 0.05 A is U4's draw carried
            // through the linear regulator. Rounding to six places keeps the floating-point error
            // of 0.02 + 0.05 out of the exact tuple comparison.
            Assert.Equal((5.0, 3.3, 0.07), (u1.InputVoltageV!.Value, u1.OutputVoltageV!.Value, Math.Round(u1.OutputCurrentA, 6)));
            Assert.Equal(0.05, u2.OutputCurrentA, 6);
            // One item per supply pin; C1 on +3V3 meets the first IC on that rail (U2) only.
            Assert.Equal(["U1", "U2", "U3", "U4"], plan.PerIc.Select(i => i.Target));
            Assert.All(plan.PerIc, i => Assert.StartsWith("100nF", i.Description, StringComparison.Ordinal));
            Assert.Equal([false, true, false, false], plan.PerIc.Select(i => i.Satisfied));
            // Per-rail items exist for +1V8 and +3V3 only, and +5V gets none. The rails are sorted
            // before comparing because the plan's own rail order is not asserted.
            Assert.Equal(["+1V8", "+3V3"], plan.PerRail.Select(i => i.Target).Order(StringComparer.Ordinal));
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }
}
