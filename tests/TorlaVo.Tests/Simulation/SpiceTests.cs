/*
 * Runs the embedded SPICE engine on small decks and on a parsed KiCad schematic. The first two
 * tests pass card lists straight to EmbeddedSpiceEngine.Run and check either solved node voltages
 * or the rejection message. The third goes through KicadSchParser, SimulationCheckService and
 * SimulationGate, so it covers netlisting from labels, the engine and the expectation check in one
 * pass.
 */
using TorlaVo.Core.IO;
using TorlaVo.Simulation;
using Xunit;

namespace TorlaVo.Tests.Simulation;

public class SpiceTests
{
    /// <summary>
    /// Reads the first sample of the vector with this name. Single throws when no vector or more
    /// than one has that name, so a missing node fails the test here.
    /// </summary>
    private static double Node(SpiceRunResult result, string name) =>
        result.Vectors.Single(vector => vector.Name == name).Values[0];

    [Fact]
    public void Engine_solves_a_divider_a_forward_biased_diode_and_an_rc_transient()
    {
        // 10 V across 1k over 3k puts out at 10 × 3k / (1k + 3k) = 7.5 V, which is checked to six
        // decimal places.
        var divider = EmbeddedSpiceEngine.Run(["* divider", "V1 in 0 10", "R1 in out 1k", "R2 out 0 3k", ".op", ".end"]);
        Assert.True(divider.Succeeded, divider.Error);
        Assert.Equal(7.5, Node(divider, "out"), 6);

        // With about 0.7 V across the diode, R1 carries (5 − 0.7) / 1k ≈ 4.3 mA. The forward drop
        // must land between 0.65 and 0.75 V, and the Shockley check below is rounded to three
        // decimals.
        var diode = EmbeddedSpiceEngine.Run(["V1 in 0 5", "R1 in a 1k", "D1 a 0 DX", ".model DX D(Is=1e-14 N=1)", ".op"]);
        Assert.True(diode.Succeeded, diode.Error);
        var drop = Node(diode, "a");
        Assert.InRange(drop, 0.65, 0.75);
        // The drop satisfies Shockley's law for the current the resistor carries.
        Assert.Equal(0.0258646 * Math.Log((5 - drop) / 1000 / 1e-14 + 1), drop, 3);

        // The transient starts at the operating point (the capacitor charged) and, the source
        // being DC, holds it over the whole window, one sample per step.
        var rc = EmbeddedSpiceEngine.Run(["V1 in 0 5", "R1 in out 1k", "C1 out 0 1u", ".op", ".tran 10u 5m"]);
        Assert.True(rc.Succeeded, rc.Error);
        var time = rc.Vectors.Single(vector => vector.Name == "time").Values;
        // A 10 µs step over 5 ms gives 5e-3 / 10e-6 = 500 steps, plus the sample at time zero, so
        // there are 501 time points and the last one is 5e-3.
        Assert.Equal(501, time.Count);
        Assert.Equal(5e-3, time[^1], 9);
        Assert.All(rc.Vectors.Single(vector => vector.Name == "out").Values, value => Assert.Equal(5, value, 6));
    }

    [Theory]
    [InlineData("C1 b c 1u", "R2 c d 1k", "no DC path to ground")]
    [InlineData("V2 a 0 3", "R2 b 0 1k", "loop of voltage sources")]
    [InlineData("X1 b 0 NOPE", "R2 b 0 1k", "undefined subcircuit")]
    public void A_deck_the_engine_cannot_solve_is_reported_as_rejected(string card, string other, string reason)
    {
        // V1 and R1 are shared by every case, and each case adds two cards. In the first, c and d
        // reach the rest only through a capacitor. In the second, V2 sits in parallel with V1
        // across a and 0. In the third, X1 calls a subcircuit that no card defines.
        var result = EmbeddedSpiceEngine.Run(["V1 a 0 5", "R1 a b 1k", card, other, ".op"]);

        // EngineAvailable stays true, which tells a rejected deck apart from an engine that could
        // not run, and no partial vectors come back.
        Assert.True(result.EngineAvailable);
        Assert.False(result.Succeeded);
        Assert.Contains(reason, result.Error);
        Assert.Empty(result.Vectors);
    }

    // A 10 V source feeding a 1k/3k divider (OUT) and a 1k resistor into a diode (DA), nets by labels.
    private const string DividerSchematic = """
        (kicad_sch (version 20231120) (generator "eeschema") (paper "A4")
          (lib_symbols
            (symbol "Device:R" (symbol "R_1_1"
              (pin passive line (at 0 3.81 270) (length 1.27) (name "~") (number "1"))
              (pin passive line (at 0 -3.81 90) (length 1.27) (name "~") (number "2"))))
            (symbol "Simulation_SPICE:VDC" (symbol "VDC_1_1"
              (pin passive line (at 0 5.08 270) (length 2.54) (name "+") (number "1"))
              (pin passive line (at 0 -5.08 90) (length 2.54) (name "-") (number "2"))))
            (symbol "Device:D" (symbol "D_1_1"
              (pin passive line (at -3.81 0 0) (length 2.54) (name "K") (number "1"))
              (pin passive line (at 3.81 0 180) (length 2.54) (name "A") (number "2")))))
          (symbol (lib_id "Simulation_SPICE:VDC") (at 50.8 50.8 0) (unit 1) (property "Reference" "V1" (at 0 0 0)) (property "Value" "10" (at 0 0 0)))
          (symbol (lib_id "Device:R") (at 100.33 54.61 0) (unit 1) (property "Reference" "R1" (at 0 0 0)) (property "Value" "1k" (at 0 0 0)))
          (symbol (lib_id "Device:R") (at 125.73 54.61 0) (unit 1) (property "Reference" "R2" (at 0 0 0)) (property "Value" "3k" (at 0 0 0)))
          (symbol (lib_id "Device:R") (at 149.86 54.61 0) (unit 1) (property "Reference" "R3" (at 0 0 0)) (property "Value" "1k" (at 0 0 0)))
          (symbol (lib_id "Device:D") (at 175.26 50.8 0) (unit 1) (property "Reference" "D1" (at 0 0 0)) (property "Value" "1N4148" (at 0 0 0)))
          (label "VIN" (at 50.8 45.72 0)) (label "GND" (at 50.8 55.88 0))
          (label "VIN" (at 100.33 50.8 0)) (label "OUT" (at 100.33 58.42 0))
          (label "OUT" (at 125.73 50.8 0)) (label "GND" (at 125.73 58.42 0))
          (label "VIN" (at 149.86 50.8 0)) (label "DA" (at 149.86 58.42 0))
          (label "GND" (at 171.45 50.8 0)) (label "DA" (at 179.07 50.8 0)))
        """;

    [Fact]
    public void Simulation_check_solves_a_kicad_schematic_and_the_gate_judges_its_expectations()
    {
        // Pins meet labels by position. V1's + pin lands at y 50.8 − 5.08 = 45.72 on VIN and its −
        // pin at 55.88 on GND. D1's K pin lands at x 171.45 on GND and its A pin at 179.07 on DA,
        // so the diode is netlisted with anode DA and cathode 0.
        var schematic = KicadSchParser.Parse(DividerSchematic);

        var check = SimulationCheckService.Run(schematic);

        Assert.True(check.EngineRan);
        Assert.Contains("D1 DA 0 1N4148", check.Deck);
        // OUT reads 7.5 V, the same as in the direct deck. DA carries about (10 − 0.7) / 1k ≈ 9.3
        // mA and still sits in the 0.65 to 0.75 V window.
        Assert.Equal(7.5, check.OperatingPoint.Single(vector => vector.Name == "OUT").Values[0], 6);
        Assert.InRange(check.OperatingPoint.Single(vector => vector.Name == "DA").Values[0], 0.65, 0.75);
        Assert.Contains(check.Findings, finding => finding.Title == "Calculator agreement: resistor divider");
        Assert.DoesNotContain(check.Findings, finding => finding.Severity != SimulationFindingSeverity.Info);

        // With a 1% tolerance, OUT at 7.5 V meets the first expectation. It lies outside 4.95 to
        // 5.05 V for the second, so only the second fails the gate.
        Assert.True(SimulationExpectationParser.TryParse("EXPECT OUT V 7.5 1%", out var holds, out _));
        Assert.True(SimulationExpectationParser.TryParse("EXPECT OUT V 5 1%", out var misses, out _));
        Assert.True(SimulationGate.Evaluate(schematic, [holds]).Passed);
        var failed = SimulationGate.Evaluate(schematic, [misses]);
        Assert.False(failed.Passed);
        Assert.Equal(SimulationExpectationStatus.Fail, failed.PerExpectation.Single().Status);
    }
}
