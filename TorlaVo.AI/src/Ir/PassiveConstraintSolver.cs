/*
 * Parameter holds a nominal value with a percentage tolerance band, and the solver snaps a
 * positive value to the nearest E12 or E24 preferred value by comparing mantissas on a log scale.
 */
using System;
using System.Linq;

namespace TorlaVo.AI.Ir;

public sealed class Parameter
{
    public Parameter(double value, string unit, double tolerancePct = 0) { Value = value; Unit = unit; TolerancePct = tolerancePct; }
    public double Value { get; }
    public string Unit { get; }
    public double TolerancePct { get; }
    /// <summary>
    /// Math.Abs keeps the band ordered for negative values; for example, 100 at 5% gives 95 to 105.
    /// </summary>
    public double MinValue => Value - Math.Abs(Value) * TolerancePct / 100;
    public double MaxValue => Value + Math.Abs(Value) * TolerancePct / 100;
    public bool Contains(double candidate) => candidate >= MinValue && candidate <= MaxValue;
}

public static class PassiveConstraintSolver
{
    public static double NearestE12(double value) => Nearest(value, E12);
    public static double NearestE24(double value) => Nearest(value, E24);
    private static double Nearest(double value, double[] series)
    {
        if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value), "Value must be positive.");
        // For example, 4700 splits into decade 3 and mantissa 4.7, which is then matched within
        // one decade.
        var decade = Math.Floor(Math.Log10(value));
        var mantissa = value / Math.Pow(10, decade);
        var best = series[0];
        var bestDistance = double.MaxValue;
        // Appending 10 lets a mantissa round up into the next decade: 9.6 is nearer 10 than 9.1 in
        // log terms, so E24 gives 10 times the decade.
        foreach (var candidate in series.Append(10))
        {
            var distance = Math.Abs(Math.Log10(mantissa) - Math.Log10(candidate));
            // A strict comparison keeps the earlier candidate when two distances tie.
            if (distance < bestDistance) { bestDistance = distance; best = candidate; }
        }
        return best * Math.Pow(10, decade);
    }
    private static readonly double[] E12 = [1, 1.2, 1.5, 1.8, 2.2, 2.7, 3.3, 3.9, 4.7, 5.6, 6.8, 8.2];
    private static readonly double[] E24 = [1, 1.1, 1.2, 1.3, 1.5, 1.6, 1.8, 2, 2.2, 2.4, 2.7, 3, 3.3, 3.6, 3.9, 4.3, 4.7, 5.1, 5.6, 6.2, 6.8, 7.5, 8.2, 9.1];
}
