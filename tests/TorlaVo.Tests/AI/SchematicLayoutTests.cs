using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.AI;

public class SchematicLayoutTests
{
    private const long Grid = 25_400L;

    /// <summary>
    /// The connector-anchored planner asks the lane allocator for one lane per block beside its
    /// header pin (top 203200, gap 25400, a column budget of 72 grid steps), with the block's reach
    /// above and below its lane: lanes in a column keep the gap between neighbouring blocks (less
    /// half a step of snapping), land on odd grid multiples, and a block that would overrun the
    /// budget opens the next column.
    /// </summary>
    [Fact]
    public void Lanes_keep_blocks_apart_on_odd_grid_rows_and_overflow_into_a_new_column()
    {
        var allocator = new LaneAllocator(203_200L, Grid, Grid * 72);
        LaneRequest[] requests =
        [
            new("J1", "1", 150_000, 100_000, null, null),
            new("J1", "2", 200_000, 300_000, null, null),
            new("J1", "3", 700_000, 700_000, null, null),
            new("J1", "4", 50_000, 50_000, null, null),
        ];

        var lanes = allocator.Allocate(requests);

        // Lanes snap to the nearest grid row, so a block may sit up to half a step higher than
        // its reach asks.
        const long snap = LayoutGrid.Step / 2;
        Assert.Equal([0, 0, 1, 1], lanes.Select(l => l.Column));
        Assert.All(lanes, l => Assert.Equal(1, l.CenterY / LayoutGrid.Step % 2));
        Assert.True(lanes[0].CenterY - requests[0].AboveIu >= 203_200L - snap);
        Assert.True(lanes[1].CenterY - requests[1].AboveIu >= lanes[0].CenterY + requests[0].BelowIu + Grid - snap);
        Assert.True(lanes[2].CenterY - requests[2].AboveIu >= 203_200L - snap);
        Assert.True(lanes[3].CenterY - requests[3].AboveIu >= lanes[2].CenterY + requests[2].BelowIu + Grid - snap);
        Assert.True(lanes[1].CenterY + requests[1].BelowIu - 203_200L <= Grid * 72);
    }

    /// <summary>
    /// The feed measure walks the drawn wires from a connector pin to a block pin: a wire ending
    /// inside another (a T) joins it, wires that merely cross do not, and the route's length,
    /// excess over the Manhattan distance and corners are reported.
    /// </summary>
    [Fact]
    public void Feed_route_follows_joined_wires_and_ignores_crossings()
    {
        var sheet = new Schematic();
        // Header pin at (0,0) → right to (100000,0) → down to (100000,50000) → right to the block
        // pin at (200000,50000). A spur T-joins the first run at (50000,0).
        sheet.Wires.Add(new SchWire { Start = new(0, 0), End = new(100_000, 0) });
        sheet.Wires.Add(new SchWire { Start = new(100_000, 0), End = new(100_000, 50_000) });
        sheet.Wires.Add(new SchWire { Start = new(100_000, 50_000), End = new(200_000, 50_000) });
        sheet.Wires.Add(new SchWire { Start = new(50_000, 0), End = new(50_000, -80_000) });
        // A vertical wire crossing the last run without a junction, leading elsewhere.
        sheet.Wires.Add(new SchWire { Start = new(150_000, 0), End = new(150_000, 120_000) });

        var shape = FeedRouteExcessMeasure.MeasurePair(sheet, new Vector2L(0, 0), new Vector2L(-1, 0),
            new Vector2L(200_000, 50_000), new Vector2L(1, 0));

        Assert.NotNull(shape);
        Assert.Equal(25.0, shape.DrawnMm);
        Assert.Equal(25.0, shape.DirectMm);
        Assert.Equal(0.0, shape.ExcessMm);
        Assert.Equal(2, shape.Corners);
        Assert.NotNull(FeedRouteExcessMeasure.MeasurePair(sheet, new Vector2L(0, 0), new Vector2L(-1, 0),
            new Vector2L(50_000, -80_000), new Vector2L(0, -1)));
        Assert.Null(FeedRouteExcessMeasure.MeasurePair(sheet, new Vector2L(0, 0), new Vector2L(-1, 0),
            new Vector2L(150_000, 120_000), new Vector2L(0, 1)));
    }

    private static DesignPart Part(string refDes, string value, string symbol, params (string Pin, string Net)[] pins)
    {
        var part = new DesignPart
        {
            RefDes = refDes, Value = value, SymbolLibId = symbol, FootprintLibId = "", BlockInstance = "I2C",
        };
        foreach (var (pin, net) in pins)
            part.PinNets[pin] = net;
        return part;
    }

    /// <summary>
    /// Prepares a header with two pull-ups on separate nets against Debian's kicad-symbols and
    /// plans it with the connector-anchored planner as <see cref="SchematicCompiler.CompileAsync"/> does.
    /// </summary>
    private static async Task<(SchematicLayoutPlan Plan, IPinGeometry Geometry)> PlanPullUpsAsync(string project)
    {
        var library = await DebianSymbols.LibraryAsync(project, "Device", "power", "Connector_Generic");

        var design = new BoardDesign { Title = "PullUps" };
        design.Parts.Add(Part("J1", "I2C", "Connector_Generic:Conn_01x04", ("1", "+3V3"), ("2", "SDA"), ("3", "SCL"), ("4", "GND")));
        design.Parts.Add(Part("R1", "4k7", "Device:R", ("1", "+3V3"), ("2", "SDA")));
        design.Parts.Add(Part("R2", "4k7", "Device:R", ("1", "+3V3"), ("2", "SCL")));
        design.Nets.UnionWith(["+3V3", "SDA", "SCL", "GND"]);
        design.PowerNets.AddRange(["+3V3", "GND"]);
        var runtime = SchematicCompilerBuildRuntime.CaptureControlled(
            TimeProvider.System, SchematicCompiler.LoadSymbolsWithCancellationAsync);
        var prepared = await SchematicCompiler.PrepareAsync(design, project, "pullups.kicad_sch", library, runtime);
        var state = prepared.CreateCompatibilityBuildState();
        return (new ConnectorAnchoredLayoutPlanner(state.Geometry, state.CapturedIntent).Plan(state.Design), state.Geometry);
    }

    private static bool OnSegment(PlannedWire w, Vector2L p) =>
        p.X >= Math.Min(w.Start.X, w.End.X) && p.X <= Math.Max(w.Start.X, w.End.X)
        && p.Y >= Math.Min(w.Start.Y, w.End.Y) && p.Y <= Math.Max(w.Start.Y, w.End.Y)
        && (w.Start.X == w.End.X ? p.X == w.Start.X : p.Y == w.Start.Y);

    /// <summary>
    /// A planned block keeps its symbols and pins on the 1.27 mm grid (lanes sit on odd steps), no two
    /// bodies overlap, and every wire run ends only on pins, labels or power symbols of one net; the
    /// integrity check refuses the plan once a wire is laid across a foreign pin,
    /// as the planner's own feed-stub guard does.
    /// </summary>
    [Fact]
    public async Task A_planned_block_sits_on_grid_apart_with_each_wire_run_on_one_net_and_a_foreign_pin_crossing_is_refused()
    {
        var project = Path.Combine(Path.GetTempPath(), "torlavo-layout-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            var (plan, geom) = await PlanPullUpsAsync(project);

            Assert.Equal(["J1", "R1", "R2"], plan.Symbols.Select(s => s.Part.RefDes).Order(StringComparer.Ordinal));
            var pins = new List<(Vector2L At, string Net, string Owner)>();
            foreach (var s in plan.Symbols)
            {
                Assert.True(s.Position.X % LayoutGrid.Step == 0 && s.Position.Y % LayoutGrid.Step == 0, s.Part.RefDes);
                foreach (var (pin, net) in s.Part.PinNets)
                {
                    var at = geom.PinPosition(s.Part, pin, s.Position, s.Orientation, s.Mirror);
                    Assert.True(at.X % LayoutGrid.Step == 0 && at.Y % LayoutGrid.Step == 0, $"{s.Part.RefDes}.{pin} at {at}");
                    pins.Add((at, net, $"{s.Part.RefDes}.{pin}"));
                }
            }
            var bodies = plan.Symbols.Select(s => (s.Part.RefDes,
                Box: geom.SymbolGraphicalBodyBox(s.Part, s.Position, s.Orientation, s.Mirror))).ToList();
            for (int i = 0; i < bodies.Count; i++)
                for (int j = i + 1; j < bodies.Count; j++)
                    Assert.False(bodies[i].Box.IntersectsWith(bodies[j].Box), $"{bodies[i].RefDes} overlaps {bodies[j].RefDes}");

            // Wires joined end-to-end or by a T form runs; each run carries exactly one net and
            // every wire end is a terminal of that net or meets another wire of the run.
            var ends = pins.Select(p => (p.At, p.Net))
                .Concat(plan.Labels.Select(l => (At: l.Position, l.Net)))
                .Concat(plan.PowerSymbols.Select(p => (p.At, p.Net)))
                .Concat(plan.BoundaryLabels.Select(b => (b.At, b.Net)))
                .Concat(plan.FlagAnchors.Select(f => (At: f.RailPoint, f.Net))).ToList();
            Assert.NotEmpty(plan.Wires);
            var run = Enumerable.Range(0, plan.Wires.Count).ToArray();
            int Find(int i) => run[i] == i ? i : run[i] = Find(run[i]);
            for (int i = 0; i < plan.Wires.Count; i++)
                for (int j = 0; j < plan.Wires.Count; j++)
                    if (i != j && (OnSegment(plan.Wires[j], plan.Wires[i].Start) || OnSegment(plan.Wires[j], plan.Wires[i].End)))
                        run[Find(i)] = Find(j);
            for (int i = 0; i < plan.Wires.Count; i++)
            {
                var w = plan.Wires[i];
                foreach (var end in new[] { w.Start, w.End })
                    Assert.True(ends.Any(e => e.At == end) || Enumerable.Range(0, plan.Wires.Count)
                        .Any(j => j != i && OnSegment(plan.Wires[j], end)), $"wire end {end} dangles");
                var nets = Enumerable.Range(0, plan.Wires.Count).Where(j => Find(j) == Find(i))
                    .SelectMany(j => ends.Where(e => OnSegment(plan.Wires[j], e.At)).Select(e => e.Net)).Distinct().ToList();
                Assert.True(nets.Count == 1, $"wire {w.Start}->{w.End} run joins nets [{string.Join(", ", nets)}]");
            }
            // No two wires lie on one line over a stretch (a header pin's label stub drawn over its
            // feed wire), and the integrity check finds nothing wrong in the planned block.
            var spans = plan.Wires.Select(w => (w, Vertical: w.Start.X == w.End.X, Line: w.Start.X == w.End.X ? w.Start.X : w.Start.Y,
                Lo: Math.Min(w.Start.X + w.Start.Y, w.End.X + w.End.Y), Hi: Math.Max(w.Start.X + w.Start.Y, w.End.X + w.End.Y))).ToList();
            for (int i = 0; i < spans.Count; i++)
                for (int j = i + 1; j < spans.Count; j++)
                    Assert.False(spans[i].Vertical == spans[j].Vertical && spans[i].Line == spans[j].Line
                        && Math.Max(spans[i].Lo, spans[j].Lo) < Math.Min(spans[i].Hi, spans[j].Hi),
                        $"wires {spans[i].w.Start}->{spans[i].w.End} and {spans[j].w.Start}->{spans[j].w.End} overlap on one line");
            Assert.Empty(LayoutPlanIntegrity.Check(plan, geom));

            // A wire laid across a pin of another net is a silent merge: both guards refuse it.
            var (crossAt, crossNet, owner) = pins.First(p => p.Owner == "R1.1");
            var across = new PlannedWire(crossAt - new Vector2L(2 * Grid, 0), crossAt + new Vector2L(2 * Grid, 0));
            Assert.True(ConnectorAnchoredLayoutPlanner.StubCrossesAnyForeignPin(plan, across.Start, across.End, geom, "SDA"));
            Assert.False(ConnectorAnchoredLayoutPlanner.StubCrossesAnyForeignPin(plan, across.Start, across.End, geom, crossNet));
            // A net named the same but for letter case is another net.
            Assert.True(ConnectorAnchoredLayoutPlanner.StubCrossesAnyForeignPin(plan, across.Start, across.End, geom, crossNet.ToLowerInvariant()));
            plan.Wires.Add(across);
            Assert.Contains(LayoutPlanIntegrity.Check(plan, geom),
                v => v.Contains($"passes over pin {owner} ({crossNet})", StringComparison.Ordinal));
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }

    /// <summary>
    /// Lays an STM32F103 module block (crystal, load and NRST caps, BOOT0 pull-down, SWD header)
    /// with <see cref="McuModuleLayout"/> against Debian's kicad-symbols; <paramref name="extra"/>
    /// parts come first in the block.
    /// </summary>
    private static async Task<(SchematicLayoutPlan Plan, IPinGeometry Geometry)> LayMcuAsync(
        string project, string vdd, string vdda, params DesignPart[] extra)
    {
        var library = await DebianSymbols.LibraryAsync(project, "Device", "power", "Connector_Generic", "MCU_ST_STM32F1");
        var design = new BoardDesign { Title = "Mcu" };
        design.Parts.AddRange(extra);
        design.Parts.Add(Part("U1", "STM32F103C8T6", "MCU_ST_STM32F1:STM32F103C8Tx",
            ("1", vdd), ("9", vdda), ("24", vdd), ("36", vdd), ("48", vdd), ("8", "GND"), ("23", "GND"), ("35", "GND"), ("47", "GND"),
            ("7", "M_NRST"), ("44", "M_BOOT0"), ("5", "M_OSC_IN"), ("6", "M_OSC_OUT"), ("34", "M_SWDIO"), ("37", "M_SWCLK")));
        design.Parts.Add(Part("Y1", "8MHz", "Device:Crystal", ("1", "M_OSC_IN"), ("2", "M_OSC_OUT")));
        design.Parts.Add(Part("C1", "1uF", "Device:C", ("1", vdd), ("2", "GND")));
        design.Parts.Add(Part("C2", "100nF", "Device:C", ("1", vdda), ("2", "GND")));
        design.Parts.Add(Part("C3", "18pF", "Device:C", ("1", "M_OSC_IN"), ("2", "GND")));
        design.Parts.Add(Part("C4", "18pF", "Device:C", ("1", "M_OSC_OUT"), ("2", "GND")));
        design.Parts.Add(Part("C5", "100nF", "Device:C", ("1", "M_NRST"), ("2", "GND")));
        design.Parts.Add(Part("R1", "10k", "Device:R", ("1", "M_BOOT0"), ("2", "GND")));
        design.Parts.Add(Part("J1", "SWD", "Connector_Generic:Conn_01x04", ("Pin_1", vdd), ("Pin_2", "M_SWDIO"), ("Pin_3", "M_SWCLK"), ("Pin_4", "GND")));
        design.Nets.UnionWith(design.Parts.SelectMany(p => p.PinNets.Values));
        design.PowerNets.AddRange(new[] { vdd, vdda, "GND" }.Distinct());
        var runtime = SchematicCompilerBuildRuntime.CaptureControlled(
            TimeProvider.System, SchematicCompiler.LoadSymbolsWithCancellationAsync);
        var prepared = await SchematicCompiler.PrepareAsync(design, project, "mcu.kicad_sch", library, runtime);
        var geom = prepared.CreateCompatibilityBuildState().Geometry;
        var plan = new SchematicLayoutPlan();
        Assert.True(McuModuleLayout.Build(plan, geom, design.Parts, 50 * Grid, 50 * Grid));
        return (plan, geom);
    }

    /// <summary>Lays the MCU module in a fresh project and hands back its plan's integrity findings.</summary>
    private static async Task<(SchematicLayoutPlan Plan, IReadOnlyList<string> Violations)> McuViolationsAsync(
        string vdd, string vdda, params DesignPart[] extra)
    {
        var project = Path.Combine(Path.GetTempPath(), "torlavo-layout-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(project);
        try
        {
            var (plan, geom) = await LayMcuAsync(project, vdd, vdda, extra);
            return (plan, LayoutPlanIntegrity.Check(plan, geom));
        }
        finally
        {
            Directory.Delete(project, true);
        }
    }

    /// <summary>Decoupling caps on a digital and an analog rail each get their own rail and symbol.</summary>
    [Fact]
    public async Task An_mcu_decoupling_bank_keeps_each_supply_net_on_its_own_rail()
    {
        var (plan, violations) = await McuViolationsAsync("+3V3", "VDDA");

        Assert.DoesNotContain(violations, v => v.StartsWith("net conflict", StringComparison.Ordinal));
        Assert.Equal(2, plan.PowerSymbols.Count(p => p.Net == "VDDA"));
    }

    /// <summary>A reset pull-up listed before the BOOT0 pull-down is not drawn on the BOOT0 pin.</summary>
    [Fact]
    public async Task An_mcu_boot0_pull_down_is_the_resistor_on_the_boot0_net()
    {
        var (plan, violations) = await McuViolationsAsync("+3V3", "+3V3", Part("R2", "10k", "Device:R", ("1", "+3V3"), ("2", "M_NRST")));

        Assert.DoesNotContain(violations, v => v.StartsWith("net conflict", StringComparison.Ordinal));
        Assert.Contains(plan.Symbols, s => s.Part.RefDes == "R1");
    }

    /// <summary>The SWD header's supply pin gets a symbol for the rail it is on.</summary>
    [Fact]
    public async Task An_mcu_swd_header_supply_symbol_names_its_rail()
    {
        var (plan, violations) = await McuViolationsAsync("+1.8V", "+1.8V");

        Assert.DoesNotContain(violations, v => v.StartsWith("net conflict", StringComparison.Ordinal));
        Assert.DoesNotContain(plan.PowerSymbols, p => p.Net == "+3V3");
    }

    /// <summary>An in-line cap on a left-side pin (NRST) turns its pin 1 to the IC, so the pin's wire stops short of its GND pin.</summary>
    [Fact]
    public async Task An_mcu_module_on_plain_input_lays_out_with_no_integrity_violations()
    {
        var (_, violations) = await McuViolationsAsync("+3V3", "+3V3");

        Assert.Empty(violations);
    }
}
