/*
 * Checks that the KiCad board and schematic readers and writers give back their input text
 * exactly, and that edits made on the parsed model survive a write and a second parse. Each
 * round-trip test follows the same steps: parse a literal document, compare the serialized text
 * with it, read some model values, edit the model, then serialize and parse again to check the
 * edits. Board coordinates are in nanometres, so 1 mm in the file is 1 000 000 units; schematic
 * coordinates use the 100 nm unit noted below. A last test covers box union and containment and
 * vector rotation.
 */
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;
using Xunit;

namespace TorlaVo.Tests.Core;

public class ModelTests
{
    /// <summary>
    /// The raw string strips the eight spaces of indentation set by its closing quotes and keeps
    /// the tabs. The blank line before the closing quotes makes the text end in a newline, and the
    /// exact-text comparison below depends on both.
    /// </summary>
    const string BoardText = """
        (kicad_pcb
        	(version 20240108)
        	(generator "pcbnew")
        	(general (thickness 1.6))
        	(paper "A4")
        	(layers
        		(0 "F.Cu" signal)
        		(2 "B.Cu" signal)
        		(25 "Edge.Cuts" user)
        	)
        	(setup (pad_to_mask_clearance 0))
        	(net 0 "")
        	(net 1 "GND")
        	(footprint "Resistor_SMD:R_0603"
        		(layer "F.Cu")
        		(uuid "6a1c3b0e-0000-4000-8000-000000000001")
        		(at 100 50 90)
        		(property "Reference" "R1" (at 0 -1.4 90) (layer "F.SilkS") (uuid "6a1c3b0e-0000-4000-8000-000000000002") (effects (font (size 1 1) (thickness 0.15))))
        		(attr smd)
        		(fp_line (start -0.8 0.4) (end 0.8 0.4) (stroke (width 0.12) (type solid)) (layer "F.SilkS") (uuid "6a1c3b0e-0000-4000-8000-000000000003"))
        		(pad "1" smd roundrect (at -0.8 0 90) (size 0.8 0.9) (layers "F.Cu" "F.Paste" "F.Mask") (roundrect_rratio 0.25) (net 1 "GND") (uuid "6a1c3b0e-0000-4000-8000-000000000004"))
        		(pad "2" smd roundrect (at 0.8 0 90) (size 0.8 0.9) (layers "F.Cu" "F.Paste" "F.Mask") (roundrect_rratio 0.25) (uuid "6a1c3b0e-0000-4000-8000-000000000005"))
        	)
        	(gr_rect (start 90 40) (end 110 60) (stroke (width 0.1) (type default)) (fill none) (layer "Edge.Cuts") (uuid "6a1c3b0e-0000-4000-8000-000000000006"))
        	(segment (start 100 49.2) (end 105 49.2) (width 0.25) (layer "F.Cu") (net 1) (uuid "6a1c3b0e-0000-4000-8000-000000000007"))
        	(via (at 105 49.2) (size 0.6) (drill 0.3) (layers "F.Cu" "B.Cu") (net 1) (uuid "6a1c3b0e-0000-4000-8000-000000000008"))
        )

        """;

    [Fact]
    public void Kicad_board_read_and_written_back_keeps_its_content_and_follows_edits()
    {
        var board = KicadPcbParser.Parse(BoardText);

        // Byte-for-byte equality means the writer must keep the tabs, the token order, the number
        // formatting and the final newline exactly as they were read.
        Assert.Equal(BoardText, KicadPcbSerializer.Serialize(board));

        var r1 = Assert.Single(board.Footprints);
        Assert.Equal("R1", r1.Reference);
        // Pad 1 at local (-0.8, 0) on a footprint turned 90° (counter-clockwise, Y down) lands
        // 0.8 mm below the footprint origin.
        Assert.Equal(new Vector2L(100_000_000, 50_800_000), r1.Pads[0].AbsolutePosition);
        Assert.Equal(1, r1.Pads[0].NetCode);
        // Net code 1 on the track resolves through the board's net table to "GND", the second of
        // the two declared nets.
        Assert.Equal("GND", board.Nets.GetByCode(board.Tracks[0].NetCode)!.Name);

        // The footprint origin and each pad's absolute position move by the same 2 mm along X, so
        // after the reread pad 1 is expected at X = 102 mm.
        r1.Position += new Vector2L(2_000_000, 0);
        foreach (var pad in r1.Pads) pad.AbsolutePosition += new Vector2L(2_000_000, 0);
        // 400 000 units is 0.4 mm, a width that does not appear in the original text, so the
        // reread value can only come from the edit.
        board.Tracks[0].Width = 400_000;
        var reread = KicadPcbParser.Parse(KicadPcbSerializer.Serialize(board));

        Assert.Equal(new Vector2L(102_000_000, 50_800_000), reread.Footprints[0].Pads[0].AbsolutePosition);
        // Pad 2 sits at local (0.8, 0), which turns to (0, -0.8). It lands at Y = 50 - 0.8 = 49.2
        // mm, or 49 200 000 units, and at X = 102 mm after the move.
        Assert.Equal(new Vector2L(102_000_000, 49_200_000), reread.Footprints[0].Pads[1].AbsolutePosition);
        Assert.Equal(400_000, reread.Tracks[0].Width);
        Assert.Equal(board.Shapes[0].AbsoluteEnd, reread.Shapes[0].AbsoluteEnd);
        Assert.Single(reread.Vias);
        // Both nets must come back, including net 0 with its empty name.
        Assert.Equal(2, reread.Nets.Count);
    }

    /// <summary>
    /// As with the board text, this raw string's indentation and final newline are part of the
    /// exact-text comparison.
    /// </summary>
    const string SchematicText = """
        (kicad_sch
        	(version 20231120)
        	(generator "eeschema")
        	(generator_version "8.0")
        	(uuid "2b0c1a8e-0000-4000-8000-000000000001")
        	(paper "A4")
        	(lib_symbols
        		(symbol "Device:R"
        			(in_bom yes)
        			(on_board yes)
        			(property "Reference" "R" (at 2.032 0 90) (effects (font (size 1.27 1.27))))
        			(property "Value" "R" (at 0 0 90) (effects (font (size 1.27 1.27))))
        			(symbol "R_0_1"
        				(rectangle (start -1.016 -2.54) (end 1.016 2.54) (stroke (width 0.254) (type default)) (fill (type none)))
        			)
        			(symbol "R_1_1"
        				(pin passive line (at 0 3.81 270) (length 1.27) (name "~" (effects (font (size 1.27 1.27)))) (number "1" (effects (font (size 1.27 1.27)))))
        				(pin passive line (at 0 -3.81 90) (length 1.27) (name "~" (effects (font (size 1.27 1.27)))) (number "2" (effects (font (size 1.27 1.27)))))
        			)
        		)
        	)
        	(junction (at 100.33 50.8) (diameter 0) (color 0 0 0 0) (uuid "2b0c1a8e-0000-4000-8000-000000000002"))
        	(wire (pts (xy 100.33 46.99) (xy 100.33 50.8)) (stroke (width 0) (type default)) (uuid "2b0c1a8e-0000-4000-8000-000000000003"))
        	(label "VIN" (at 100.33 46.99 0) (effects (font (size 1.27 1.27)) (justify left bottom)) (uuid "2b0c1a8e-0000-4000-8000-000000000004"))
        	(symbol (lib_id "Device:R") (at 100.33 54.61 0) (unit 1) (in_bom yes) (on_board yes) (dnp no) (uuid "2b0c1a8e-0000-4000-8000-000000000005")
        		(property "Reference" "R1" (at 102.87 53.34 0) (effects (font (size 1.27 1.27)) (justify left)))
        		(property "Value" "10k" (at 102.87 55.88 0) (effects (font (size 1.27 1.27)) (justify left)))
        		(pin "1" (uuid "2b0c1a8e-0000-4000-8000-000000000006"))
        		(pin "2" (uuid "2b0c1a8e-0000-4000-8000-000000000007"))
        		(instances (project "demo" (path "/2b0c1a8e-0000-4000-8000-000000000001" (reference "R1") (unit 1))))
        	)
        	(sheet_instances (path "/" (page "1")))
        )

        """;

    [Fact]
    public void Kicad_schematic_read_and_written_back_keeps_its_content_and_follows_edits()
    {
        var schematic = KicadSchParser.Parse(SchematicText);

        Assert.Equal(SchematicText, KicadSchSerializer.Serialize(schematic));

        var r1 = Assert.Single(schematic.Symbols);
        Assert.Equal(("R1", "10k"), (r1.Reference, r1.Value));
        // 1 schematic unit = 100 nm: 100.33 mm is 1 003 300 units.
        Assert.Equal(new Vector2L(1_003_300, 546_100), r1.Position);
        // SubSymbols[1] is the "R_1_1" body that holds the two pins; index 0 is the "R_0_1"
        // rectangle.
        Assert.Equal(2, schematic.LibSymbols["Device:R"].SubSymbols[1].Pins.Count);
        Assert.Equal("VIN", schematic.Labels[0].Name);

        // 25 400 units is 2.54 mm. It moves the symbol from X = 100.33 mm to 102.87 mm, which is 1
        // 028 700 units.
        r1.Position += new Vector2L(25_400, 0);
        r1.Value = "22k";
        // The added wire runs from (100.33, 50.8) mm to (102.87, 50.8) mm, so the reread sheet
        // holds the original wire plus this one.
        schematic.Wires.Add(new SchWire { Start = new Vector2L(1_003_300, 508_000), End = new Vector2L(1_028_700, 508_000) });
        var reread = KicadSchParser.Parse(KicadSchSerializer.Serialize(schematic));

        Assert.Equal(new Vector2L(1_028_700, 546_100), reread.Symbols[0].Position);
        Assert.Equal("22k", reread.Symbols[0].Value);
        Assert.Equal(2, reread.Wires.Count);
        Assert.Equal(schematic.LibSymbols["Device:R"].SubSymbols[1].Pins[1].Position, reread.LibSymbols["Device:R"].SubSymbols[1].Pins[1].Position);
        // The project name comes from the symbol's nested instances block, the most deeply nested
        // data in the sheet.
        Assert.Equal("demo", reread.Symbols[0].Instances[0].ProjectName);
    }

    [Fact]
    public void Box_union_contains_and_vector_rotate()
    {
        // Box2L takes an origin and a size. Box b spans X 5..25 and Y -5..0, and box a spans 0..10
        // on both axes, so their union starts at (0, -5) with size (25, 15).
        var a = new Box2L(new Vector2L(0, 0), new Vector2L(10, 10));
        var b = new Box2L(new Vector2L(5, -5), new Vector2L(20, 5));
        var u = a.Union(b);
        Assert.Equal(new Box2L(new Vector2L(0, -5), new Vector2L(25, 15)), u);
        Assert.True(u.Contains(a) && u.Contains(b));
        // The far corner (10, 10) counts as inside, so containment includes the edges; X = 11 lies
        // past them.
        Assert.True(a.Contains(new Vector2L(10, 10)));
        Assert.False(a.Contains(new Vector2L(11, 5)));
        // KiCad turns counter-clockwise on screen with Y down: +X goes to -Y at 90°.
        Assert.Equal(new Vector2L(0, -1000), Vector2L.Rotate(new Vector2L(1000, 0), new Angle(90)));
        // At 45° each component is 1000 × cos 45° ≈ 707.1, which becomes 707. Y is negative
        // because the turn runs in the same direction as at 90°.
        Assert.Equal(new Vector2L(707, -707), Vector2L.Rotate(new Vector2L(1000, 0), new Angle(45)));
    }
}
