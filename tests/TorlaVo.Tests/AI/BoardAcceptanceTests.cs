/*
 * Exercises two acceptance checks: the board pipeline, which runs a deterministic gate over a
 * parsed KiCad board and returns an accepted or refused verdict with findings, and the interface
 * coverage census, which sorts a spec's interface phrases by requirement kind and matches them to
 * design parts. Board writes a small two-resistor board as KiCad text and Subject parses it and
 * pairs it with default DRC and quality settings. The routed flag is the only difference between
 * the passing board and the failing one. Board is internal so another test class can reuse the
 * same text.
 */
using TorlaVo.AI.Acceptance;
using TorlaVo.AI.Acceptance.Board;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Drc;
using TorlaVo.Core.IO;
using Xunit;

namespace TorlaVo.Tests.AI;

public class BoardAcceptanceTests
{
    [Fact]
    public async Task The_board_pipeline_accepts_a_routed_board_and_refuses_one_with_an_unconnected_net()
    {
        // A quality floor of 75, with 0 as the first argument of the spot-audit policy and
        // alwaysAudit false; the asserts below expect exactly one gate result per verdict, the
        // deterministic one.
        var pipeline = BoardAcceptancePipeline.Create(qualityFloor: 75, new SamplingSpotAuditPolicy(0, alwaysAudit: false));

        AcceptanceVerdict clean = await pipeline.EvaluateAsync(Subject(routed: true), "clean", CancellationToken.None);
        // Without the SIG segment, R1 pad 2 and R2 pad 1 are both on net 1 but nothing joins them,
        // so connectivity must count exactly one unconnected item.
        AcceptanceVerdict open = await pipeline.EvaluateAsync(Subject(routed: false), "open", CancellationToken.None);

        GateResult passed = Assert.Single(clean.Gates);
        // The findings are joined into the failure message, so a refused clean board shows why it
        // was refused.
        Assert.True(clean.Accepted, string.Join("; ", passed.Findings));
        Assert.Equal(GateExecution.Ran, passed.Execution);
        Assert.False(open.Accepted);
        GateResult failed = Assert.Single(open.Gates);
        Assert.Equal("board-deterministic", failed.GateId);
        // Contains on a collection of strings needs one finding equal to this whole text, not a
        // substring of one.
        Assert.Contains("connectivity: 1 unconnected", failed.Findings);
    }

    [Fact]
    public void A_controlled_impedance_connector_requirement_is_counted_against_connectors_not_leds()
    {
        var spec = new DesignSpec { Interfaces = ["impedance-controlled USB connector"] };
        var design = new BoardDesign();
        design.Parts.Add(new DesignPart
        {
            RefDes = "J1", Value = "USB_C", BlockInstance = "USB",
            SymbolLibId = "Connector:USB_C_Receptacle_USB2.0", FootprintLibId = "Connector_USB:USB_C_Receptacle_GCT_USB4105-xx-A_16P_TopMnt_Horizontal",
        });

        // The null-forgiving operator assumes Evaluate returns a report for a spec that lists an
        // interface; Single requires the one phrase to give exactly one row.
        var row = Assert.Single(InterfaceCoverageCensus.Evaluate(spec, design)!.Rows);

        // The phrase mentions both impedance control and a connector; the row must be classed as a
        // connector requirement and matched to J1 alone, giving a count of 1.
        Assert.Equal(InterfaceRequirementKind.Connector, row.Kind);
        Assert.Equal(1, row.MatchedCount);
    }

    private static BoardAcceptanceSubject Subject(bool routed) =>
        new(KicadPcbParser.Parse(Board(routed)), new DrcSettings(), new QualitySettings());

    /// <summary>
    /// Net 0 is the empty net; SIG runs from R1 pad 2 at (100.9125, 100) to R2 pad 1 at (109.0875,
    /// 100), and GND is a three-segment path from R1 pad 1 at x 99.0875 down to y 104, across, and
    /// up to R2 pad 2 at x 110.9125. With $$ only doubled braces interpolate, so the S-expression
    /// parentheses stay literal.
    /// </summary>
    internal static string Board(bool routed) => $$"""
        (kicad_pcb (version 20240108) (generator "pcbnew") (generator_version "8.0")
          (general (thickness 1.6))
          (paper "A4")
          (layers (0 "F.Cu" signal) (31 "B.Cu" signal) (44 "Edge.Cuts" user) (47 "F.CrtYd" user "F.Courtyard"))
          (setup (pad_to_mask_clearance 0))
          (net 0 "") (net 1 "SIG") (net 2 "GND")
          {{Resistor("R1", 100, 100, 2, 1, "11")}}
          {{Resistor("R2", 110, 100, 1, 2, "12")}}
          {{(routed ? """(segment (start 100.9125 100) (end 109.0875 100) (width 0.25) (layer "F.Cu") (net 1) (uuid "00000000-0000-4000-8000-000000000031"))""" : "")}}
          (segment (start 99.0875 100) (end 99.0875 104) (width 0.25) (layer "F.Cu") (net 2) (uuid "00000000-0000-4000-8000-000000000032"))
          (segment (start 99.0875 104) (end 110.9125 104) (width 0.25) (layer "F.Cu") (net 2) (uuid "00000000-0000-4000-8000-000000000033"))
          (segment (start 110.9125 104) (end 110.9125 100) (width 0.25) (layer "F.Cu") (net 2) (uuid "00000000-0000-4000-8000-000000000034"))
          (gr_rect (start 94 94) (end 116 108) (stroke (width 0.1) (type solid)) (fill none) (layer "Edge.Cuts") (uuid "00000000-0000-4000-8000-000000000040"))
        )
        """;

    /// <summary>
    /// Pads sit 0.9125 mm left and right of the footprint origin; id is spliced into every uuid
    /// tail so two resistors never share a uuid, and net number 1 is named SIG while any other
    /// number is named GND.
    /// </summary>
    private static string Resistor(string reference, double x, double y, int net1, int net2, string id) => $$"""
        (footprint "Resistor_SMD:R_0805_2012Metric" (layer "F.Cu") (uuid "00000000-0000-4000-8000-0000000000{{id}}") (at {{x}} {{y}})
            (property "Reference" "{{reference}}" (at 0 -1.65 0) (layer "F.SilkS") (uuid "00000000-0000-4000-8000-0000000001{{id}}") (effects (font (size 1 1) (thickness 0.15))))
            (property "Value" "10k" (at 0 1.65 0) (layer "F.Fab") (uuid "00000000-0000-4000-8000-0000000002{{id}}") (effects (font (size 1 1) (thickness 0.15))))
            (attr smd)
            (fp_rect (start -1.7 -1) (end 1.7 1) (stroke (width 0.05) (type solid)) (fill none) (layer "F.CrtYd") (uuid "00000000-0000-4000-8000-0000000003{{id}}"))
            (pad "1" smd roundrect (at -0.9125 0) (size 1.025 1.4) (layers "F.Cu" "F.Paste" "F.Mask") (roundrect_rratio 0.2439) (net {{net1}} "{{(net1 == 1 ? "SIG" : "GND")}}") (uuid "00000000-0000-4000-8000-0000000004{{id}}"))
            (pad "2" smd roundrect (at 0.9125 0) (size 1.025 1.4) (layers "F.Cu" "F.Paste" "F.Mask") (roundrect_rratio 0.2439) (net {{net2}} "{{(net2 == 1 ? "SIG" : "GND")}}") (uuid "00000000-0000-4000-8000-0000000005{{id}}"))
        )
        """;
}
