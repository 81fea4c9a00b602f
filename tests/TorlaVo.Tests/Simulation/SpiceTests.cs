using TorlaVo.Simulation;
using Xunit;

namespace TorlaVo.Tests.Simulation;

public class SpiceTests
{
    private static double Node(SpiceRunResult result, string name) =>
        result.Vectors.Single(vector => vector.Name == name).Values[0];

    [Fact]
    public void Operating_point_solves_a_divider_and_a_forward_biased_diode()
    {
        var divider = EmbeddedSpiceEngine.Run(["* divider", "V1 in 0 10", "R1 in out 1k", "R2 out 0 3k", ".op", ".end"]);
        Assert.True(divider.Succeeded, divider.Error);
        Assert.Equal(7.5, Node(divider, "out"), 6);

        var diode = EmbeddedSpiceEngine.Run(["V1 in 0 5", "R1 in a 1k", "D1 a 0 DX", ".model DX D(Is=1e-14 N=1)", ".op"]);
        Assert.True(diode.Succeeded, diode.Error);
        var drop = Node(diode, "a");
        Assert.InRange(drop, 0.65, 0.75);
        // The drop satisfies Shockley's law for the current the resistor carries.
        var current = (5 - drop) / 1000;
        Assert.Equal(0.0258646 * Math.Log(current / 1e-14 + 1), drop, 3);
    }

    [Fact]
    public void Transient_of_an_rc_starts_at_the_operating_point_and_spans_the_window()
    {
        var result = EmbeddedSpiceEngine.Run(["V1 in 0 5", "R1 in out 1k", "C1 out 0 1u", ".tran 10u 5m"]);

        Assert.True(result.Succeeded, result.Error);
        var time = result.Vectors.Single(vector => vector.Name == "time").Values;
        var output = result.Vectors.Single(vector => vector.Name == "out").Values;
        Assert.Equal(501, time.Count);
        Assert.Equal(5e-3, time[^1], 9);
        Assert.All(output, value => Assert.Equal(5, value, 6));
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
