using TorlaVo.Simulation;
using Xunit;

namespace TorlaVo.Tests.Simulation;

public class SpiceTests
{
    private static double Node(SpiceRunResult result, string name) =>
        result.Vectors.Single(vector => vector.Name == name).Values[0];

    [Fact]
    public void Engine_solves_a_divider_a_forward_biased_diode_and_an_rc_transient()
    {
        var divider = EmbeddedSpiceEngine.Run(["* divider", "V1 in 0 10", "R1 in out 1k", "R2 out 0 3k", ".op", ".end"]);
        Assert.True(divider.Succeeded, divider.Error);
        Assert.Equal(7.5, Node(divider, "out"), 6);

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
        var result = EmbeddedSpiceEngine.Run(["V1 a 0 5", "R1 a b 1k", card, other, ".op"]);

        Assert.True(result.EngineAvailable);
        Assert.False(result.Succeeded);
        Assert.Contains(reason, result.Error);
        Assert.Empty(result.Vectors);
    }
}
