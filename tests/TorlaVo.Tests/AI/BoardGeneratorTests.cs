/*
 * Drives the board generator end to end: the demo shield written and read back, a small design
 * placed under a mechanical contract, a four-layer board's ground and power pours, and a
 * synthesized module that is placed, routed and saved. Each test builds a BoardDesign of parts
 * with pin-to-net maps and required library lists, hands it to BoardGenerator with a
 * LibraryService and a temporary folder, then parses or inspects the result. Contract builds the
 * mechanical contract of the second test, with the hole's x position as its only parameter so one
 * value passes and another is refused. Every test deletes its folder in finally.
 */
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.AI.Services.Workflow;
using TorlaVo.Core.IO;
using TorlaVo.Core.Library;
using Xunit;

namespace TorlaVo.Tests.AI;

public class BoardGeneratorTests
{
    [Fact]
    public async Task The_demo_shield_is_written_as_a_board_that_reads_back_with_every_footprint_the_installed_libraries_hold()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-board-").FullName;
        try
        {
            var library = new LibraryService();
            var path = await BoardGenerator.GenerateDemoShieldBoardAsync(dir, "demo", library);

            var board = KicadPcbParser.Parse(await File.ReadAllTextAsync(path));
            // ToDictionary throws on a duplicate reference, so this line already fails if two
            // footprints share one.
            var placed = board.Footprints.ToDictionary(footprint => footprint.Reference, StringComparer.Ordinal);
            var design = BoardDesignAssembler.AssembleDemoShield();
            int expected = 0;
            // Parts with an empty footprint id are not counted and not checked.
            foreach (var part in design.Parts.Where(part => part.FootprintLibId.Length > 0))
            {
                // FootprintLibId has the form nickname:name; part 0 is the library nickname and
                // part 1 the footprint name.
                var (nickname, name) = (part.FootprintLibId.Split(':')[0], part.FootprintLibId.Split(':')[1]);
                // Availability is asked of the same library service the generator used, so the
                // expectations follow whichever KiCad libraries the machine has installed.
                if (await library.GetFootprintAsync(nickname, name) is null)
                {
                    // A footprint the installed KiCad libraries lack is skipped, never half placed.
                    Assert.False(placed.ContainsKey(part.RefDes), part.RefDes);
                    continue;
                }
                expected++;
                Assert.True(placed.TryGetValue(part.RefDes, out var footprint), $"{part.RefDes} ({part.FootprintLibId}) is missing");
                Assert.Equal(part.FootprintLibId, footprint!.LibraryId);
                // Every pad the design wires carries its net in the file.
                foreach (var (pin, net) in part.PinNets.Where(pair => footprint.Pads.Exists(pad => pad.Number == pair.Key)))
                    Assert.Equal(net, board.Nets.GetByCode(footprint.Pads.First(pad => pad.Number == pin).NetCode)?.Name);
            }
            // Requires more than 30 checked footprints, so the loop cannot pass on an empty or
            // nearly empty library set.
            Assert.True(expected > 30, $"only {expected} footprints were available");
            // No two footprints share a reference, and all sit inside the Arduino outline.
            Assert.Equal(board.Footprints.Count, placed.Count);
            // The outline must form exactly one polygon; each footprint origin is tested against
            // it with Clipper2's PointInPolygon, where a point lying on the edge counts as not
            // outside. Only the origin is tested, not the footprint body.
            var outline = TorlaVo.Core.Geometry.BoardOutlineService.BuildBoardOutline(board);
            Assert.Single(outline);
            Assert.All(board.Footprints, footprint => Assert.NotEqual(Clipper2Lib.PointInPolygonResult.IsOutside,
                Clipper2Lib.Clipper.PointInPolygon(new Clipper2Lib.Point64(footprint.Position.X, footprint.Position.Y), outline[0])));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task A_mechanical_contract_puts_its_outline_anchor_hole_and_keepout_on_the_placed_board_and_an_unsafe_hole_is_refused()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-mechanical-").FullName;
        try
        {
            var design = new BoardDesign { Title = "Mechanical" };
            // Local helper: each part's value equals its reference and its block is IO, its nets
            // join the design net set, and its symbol id and footprint nickname are added to the
            // required library lists.
            void Add(string reference, string symbol, string footprint, params (string Pin, string Net)[] nets)
            {
                var part = new DesignPart { RefDes = reference, Value = reference, SymbolLibId = symbol, FootprintLibId = footprint, BlockInstance = "IO" };
                foreach (var (pin, net) in nets) { part.PinNets[pin] = net; design.Nets.Add(net); }
                design.Parts.Add(part);
                design.RequiredSymbolLibIds.Add(symbol);
                design.RequiredFootprintNicknames.Add(footprint.Split(':')[0]);
            }
            Add("J1", "Connector_Generic:Conn_01x02", "Connector_PinHeader_2.54mm:PinHeader_1x02_P2.54mm_Vertical", ("1", "VIN"), ("2", "GND"));
            Add("R1", "Device:R", "Resistor_SMD:R_0805_2012Metric", ("1", "VIN"), ("2", "OUT"));
            Add("C1", "Device:C", "Capacitor_SMD:C_0805_2012Metric", ("1", "OUT"), ("2", "GND"));
            // With holeX 5 the 6 mm head of mount-a spans x 2 to 8 mm, inside the 40 by 30 mm
            // outline.
            var spec = new DesignSpec { BoardFamily = "Module", MechanicalContract = Contract(holeX: 5) };

            // Resolve validates the contract and throws MechanicalIntentException when it finds
            // errors, as the later call shows; here it must succeed before the board is built.
            var mechanical = ResolvedBoardMechanicalContext.Resolve(spec);
            var warnings = new List<string>();
            var board = await BoardGenerator.BuildPlacedBoardWithMechanicalContextAsync(design, dir, new TorlaVo.Core.Library.LibraryService(), warnings, mechanical);

            Assert.NotNull(board);
            // Check returns the contract violations it finds on the built board; an empty result
            // means the outline, anchor, hole and keepout raised none.
            Assert.Empty(MechanicalContractBoardService.Check(board, mechanical.Contract));
            var connector = board.Footprints.Single(footprint => footprint.Reference == "J1");
            // The anchor is datum (100, 50) mm plus (5, 15) mm, turned 90 degrees and locked.
            Assert.Equal(new TorlaVo.Core.Geometry.Vector2L(105_000_000, 65_000_000), connector.Position);
            Assert.Equal(90, connector.Orientation.Degrees);
            Assert.True(connector.IsLocked);
            Assert.Contains(board.Footprints, footprint => footprint.Reference == "R1");
            Assert.Contains(board.Footprints, footprint => footprint.Reference == "C1");
            Assert.Empty(warnings);

            // A fastener head that reaches over the board edge is refused before anything is built.
            spec.MechanicalContract = Contract(holeX: 2);
            // With the centre at x 2, the 6 mm head reaches from x -1 to 5 mm, past the outline
            // edge at x 0, so Resolve throws before any board is built and an error names mount-a.
            var refused = Assert.Throws<MechanicalIntentException>(() => ResolvedBoardMechanicalContext.Resolve(spec));
            Assert.Contains(refused.Errors, error => error.Contains("mount-a", StringComparison.Ordinal));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task A_four_layer_board_pours_ground_on_the_inner_ground_plane_and_not_on_the_power_plane()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-four-layer-").FullName;
        try
        {
            var design = new BoardDesign { Title = "Four layers" };
            var part = new DesignPart { RefDes = "C1", Value = "C1", SymbolLibId = "Device:C", FootprintLibId = "Capacitor_SMD:C_0805_2012Metric", BlockInstance = "POWER" };
            part.PinNets["1"] = "+5V";
            part.PinNets["2"] = "GND";
            design.Parts.Add(part);
            design.Nets.Add("+5V");
            design.Nets.Add("GND");
            // +5V is declared a power net and GND is not; the zones below are found by net name.
            design.PowerNets.Add("+5V");
            design.RequiredSymbolLibIds.Add("Device:C");
            design.RequiredFootprintNicknames.Add("Capacitor_SMD");

            // Only the fourth argument, 4, is relied on here, as the copper layer count that gives
            // the board the In1.Cu and In2.Cu layers.
            var mechanical = ResolvedBoardMechanicalContext.Legacy("Module", 0, 0, 4, null);
            var board = await BoardGenerator.BuildPlacedBoardWithMechanicalContextAsync(design, dir, new LibraryService(), [], mechanical);

            // The predicate overload of Single requires exactly one GND zone, which must cover
            // In1.Cu and F.Cu but not In2.Cu; the one +5V zone must stay off In1.Cu.
            var ground = Assert.Single(board!.Zones, zone => board.Nets.GetByCode(zone.NetCode)?.Name == "GND");
            Assert.True(ground.Layers.Contains(TorlaVo.Core.Model.Layers.LayerId.In1Cu));
            Assert.False(ground.Layers.Contains(TorlaVo.Core.Model.Layers.LayerId.In2Cu));
            Assert.True(ground.Layers.Contains(TorlaVo.Core.Model.Layers.LayerId.FCu));
            var power = Assert.Single(board.Zones, zone => board.Nets.GetByCode(zone.NetCode)?.Name == "+5V");
            Assert.False(power.Layers.Contains(TorlaVo.Core.Model.Layers.LayerId.In1Cu));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task A_synthesized_module_is_spread_routed_to_no_open_connection_and_written_with_tracks_that_need_no_further_normalizing()
    {
        var dir = Directory.CreateTempSubdirectory("torlavo-synthesized-").FullName;
        try
        {
            var design = new BoardDesign { Title = "Regulated I2C header" };
            // Same helper as in the mechanical test, except that the block name is a parameter, so
            // the parts fall into the IO and POWER_LDO blocks.
            void Add(string reference, string block, string symbol, string footprint, params (string Pin, string Net)[] nets)
            {
                var part = new DesignPart { RefDes = reference, Value = reference, SymbolLibId = symbol, FootprintLibId = footprint, BlockInstance = block };
                foreach (var (pin, net) in nets) { part.PinNets[pin] = net; design.Nets.Add(net); }
                design.Parts.Add(part);
                design.RequiredSymbolLibIds.Add(symbol);
                design.RequiredFootprintNicknames.Add(footprint.Split(':')[0]);
            }
            // J1 brings +5V, GND, SDA and SCL; U1 takes +5V in and gives +3V3; C1 sits on +3V3 and
            // C2 on +5V, both to GND; R1 and R2 tie SDA and SCL to +3V3.
            Add("J1", "IO", "Connector_Generic:Conn_01x04", "Connector_PinHeader_2.54mm:PinHeader_1x04_P2.54mm_Vertical", ("1", "+5V"), ("2", "GND"), ("3", "SDA"), ("4", "SCL"));
            Add("U1", "POWER_LDO", "Regulator_Linear:AMS1117-3.3", "Package_TO_SOT_SMD:SOT-223-3_TabPin2", ("1", "GND"), ("2", "+3V3"), ("3", "+5V"));
            Add("C1", "POWER_LDO", "Device:C", "Capacitor_SMD:C_0805_2012Metric", ("1", "+3V3"), ("2", "GND"));
            Add("C2", "POWER_LDO", "Device:C", "Capacitor_SMD:C_0805_2012Metric", ("1", "+5V"), ("2", "GND"));
            Add("R1", "IO", "Device:R", "Resistor_SMD:R_0805_2012Metric", ("1", "+3V3"), ("2", "SDA"));
            Add("R2", "IO", "Device:R", "Resistor_SMD:R_0805_2012Metric", ("1", "+3V3"), ("2", "SCL"));
            // IsSynthesizedDesign must return true for this design, since the normalizer check at
            // the end is about the synthesized path.
            Assert.True(BoardGenerator.IsSynthesizedDesign(design));

            // The call returns the saved path, a routing outcome and a third value this test
            // ignores.
            var (path, routing, _) = await BoardGenerator.GenerateAndRouteShieldBoardAsync(
                design, dir, "module", new TorlaVo.Core.Library.LibraryService(), new TorlaVo.Core.Editing.EditHistory(), "Module", 30, 25);

            Assert.Equal(0, routing.UnconnectedAfter);
            Assert.Equal(0, routing.NewClearanceViolations);
            var board = KicadPcbParser.Parse(await File.ReadAllTextAsync(path));
            // Footprints whose reference begins with FID are left out of the comparison; the rest
            // must be exactly the six design parts in ordinal order.
            Assert.Equal(["C1", "C2", "J1", "R1", "R2", "U1"], board.Footprints.Select(footprint => footprint.Reference)
                .Where(reference => !reference.StartsWith("FID", StringComparison.Ordinal)).Order(StringComparer.Ordinal));
            Assert.NotEmpty(board.Tracks);
            // Normalize must return 0 on the board as written, meaning it found nothing to change
            // in the routed tracks.
            Assert.Equal(0, SynthesizedTrackNormalizer.Normalize(board));
            // The synthesized project rules are written beside the board.
            Assert.True(File.Exists(Path.Combine(dir, "module.kicad_pro")));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    /// <summary>
    /// The outline is a 40 by 30 mm rectangle of four lines, relative to the datum at (100, 50);
    /// the contract also holds one anchor for J1, one 3.2 mm hole with a 6 mm head at (holeX, 5),
    /// and a keepout on both outer copper layers from x 25 to 38 and y 10 to 20. Every item cites
    /// the drawing evidence id, which matches the one evidence entry.
    /// </summary>
    private static MechanicalDesignContract Contract(double holeX)
    {
        var contract = new MechanicalDesignContract
        {
            Datum = new MechanicalDatum { Id = "ENCLOSURE_A", Origin = new MechanicalPoint { X = 100, Y = 50 }, EvidenceIds = ["drawing"] },
            Evidence = [new MechanicalEvidence { Id = "drawing", Source = "enclosure drawing rev A", Sha256 = "00" }],
        };
        MechanicalOutlinePrimitive Line(double x1, double y1, double x2, double y2) => new()
        {
            Kind = MechanicalPrimitiveKind.Line, Start = new MechanicalPoint { X = x1, Y = y1 }, End = new MechanicalPoint { X = x2, Y = y2 },
        };
        contract.Outline.Add(new MechanicalOutlineContour
        {
            Id = "board", Role = MechanicalContourRole.Outer, EvidenceIds = ["drawing"],
            Primitives = [Line(0, 0, 40, 0), Line(40, 0, 40, 30), Line(40, 30, 0, 30), Line(0, 30, 0, 0)],
        });
        // Anchor offsets are relative to the datum, which puts J1 at (105, 65) mm in the first
        // mechanical test.
        contract.Anchors.Add(new MechanicalAnchor { Reference = "J1", Position = new MechanicalPoint { X = 5, Y = 15 }, RotationDegrees = 90, EvidenceIds = ["drawing"] });
        contract.Holes.Add(new MechanicalHole
        {
            Id = "mount-a", Reference = "H1", Center = new MechanicalPoint { X = holeX, Y = 5 }, DiameterMm = 3.2, HeadDiameterMm = 6, EvidenceIds = ["drawing"],
        });
        // The keepout forbids footprints, tracks, vias, pads and pours on both outer layers, so
        // for Check to report nothing R1 and C1 must be placed outside it.
        contract.Keepouts.Add(new MechanicalKeepout
        {
            Id = "antenna", Layers = ["F.Cu", "B.Cu"], NoFootprints = true, NoTracks = true, NoVias = true, NoPads = true, NoCopperPour = true, EvidenceIds = ["drawing"],
            Polygon = [new MechanicalPoint { X = 25, Y = 10 }, new MechanicalPoint { X = 38, Y = 10 }, new MechanicalPoint { X = 38, Y = 20 }, new MechanicalPoint { X = 25, Y = 20 }],
        });
        return contract;
    }
}
