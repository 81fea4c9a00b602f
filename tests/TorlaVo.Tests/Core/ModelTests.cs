using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using Xunit;

namespace TorlaVo.Tests.Core;

public class ModelTests
{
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

        Assert.Equal(BoardText, KicadPcbSerializer.Serialize(board));

        var r1 = Assert.Single(board.Footprints);
        Assert.Equal("R1", r1.Reference);
        // Pad 1 at local (-0.8, 0) on a footprint turned 90° (counter-clockwise, Y down) lands
        // 0.8 mm below the footprint origin.
        Assert.Equal(new Vector2L(100_000_000, 50_800_000), r1.Pads[0].AbsolutePosition);
        Assert.Equal(1, r1.Pads[0].NetCode);
        Assert.Equal("GND", board.Nets.GetByCode(board.Tracks[0].NetCode)!.Name);

        r1.Position += new Vector2L(2_000_000, 0);
        foreach (var pad in r1.Pads) pad.AbsolutePosition += new Vector2L(2_000_000, 0);
        board.Tracks[0].Width = 400_000;
        var reread = KicadPcbParser.Parse(KicadPcbSerializer.Serialize(board));

        Assert.Equal(new Vector2L(102_000_000, 50_800_000), reread.Footprints[0].Pads[0].AbsolutePosition);
        Assert.Equal(new Vector2L(102_000_000, 49_200_000), reread.Footprints[0].Pads[1].AbsolutePosition);
        Assert.Equal(400_000, reread.Tracks[0].Width);
        Assert.Equal(board.Shapes[0].AbsoluteEnd, reread.Shapes[0].AbsoluteEnd);
        Assert.Single(reread.Vias);
        Assert.Equal(2, reread.Nets.Count);
    }

    [Fact]
    public void Box_union_contains_and_vector_rotate()
    {
        var a = new Box2L(new Vector2L(0, 0), new Vector2L(10, 10));
        var b = new Box2L(new Vector2L(5, -5), new Vector2L(20, 5));
        var u = a.Union(b);
        Assert.Equal(new Box2L(new Vector2L(0, -5), new Vector2L(25, 15)), u);
        Assert.True(u.Contains(a) && u.Contains(b));
        Assert.True(a.Contains(new Vector2L(10, 10)));
        Assert.False(a.Contains(new Vector2L(11, 5)));
        // KiCad turns counter-clockwise on screen with Y down: +X goes to -Y at 90°.
        Assert.Equal(new Vector2L(0, -1000), Vector2L.Rotate(new Vector2L(1000, 0), new Angle(90)));
        Assert.Equal(new Vector2L(707, -707), Vector2L.Rotate(new Vector2L(1000, 0), new Angle(45)));
    }
}
