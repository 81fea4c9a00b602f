/*
 * Turns a regulator spec and its chosen part into the list of support passives plus plain-text
 * notes on what was assumed. LDOs get fixed ceramic input and output capacitors. Switchers get an
 * inductor and capacitors from ripple formulas at a fixed 1 MHz, snapped to E12 or E6 steps.
 * Adjustable parts add a feedback divider with a fixed 10k bottom resistor and a top resistor
 * snapped to E96.
 */
using System.Globalization;

namespace TorlaVo.Core.Power.Selection;

/// <summary>
/// Sizes the support passives of a chosen regulator from the rail it serves: input and output
/// capacitors, the inductor of a switcher (from a 30 % ripple current at the assumed switching
/// frequency) and the feedback divider of an adjustable part. Every value that rests on an
/// assumption rather than the part's datasheet is named in the returned assumptions.
/// </summary>
public static class PassiveSizer
{
    private const double AssumedSwitchingHz = 1_000_000;
    private const double RippleFraction = 0.3;
    private const double OutputRippleFraction = 0.01;
    private const double DividerBottomOhms = 10_000;
    private const double AssumedReferenceV = 0.8;

    public static (IReadOnlyList<SupportComponent> Support, IReadOnlyList<string> Assumptions) Size(
        RegulatorSpec spec, RegulatorCandidate part)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(part);
        var support = new List<SupportComponent>();
        var assumptions = new List<string>();
        // The current is floored at 10 mA so that a zero or negative load cannot divide by zero in
        // the ripple formulas.
        double vin = spec.VinNominalV, vout = spec.VoutV, iout = Math.Max(spec.IoutA, 0.01);

        if (part.Kind == ConverterKind.Ldo)
        {
            support.Add(Capacitor("input capacitor", 1e-6));
            support.Add(Capacitor("output capacitor", 10e-6));
            assumptions.Add("LDO capacitors 1 uF in / 10 uF out ceramic (the part's stability range is not read)");
        }
        else
        {
            double fsw = AssumedSwitchingHz;
            assumptions.Add(Inv($"switching frequency {fsw / 1e6:0.###} MHz, inductor ripple {RippleFraction * 100:0} % of its current"));
            // Buck example: 12 V to 3.3 V at 1 A gives 3.3·8.7/(12·1e6·0.3·1) ≈ 7.98 µH, which
            // rounds up to 8.2uH. When vout > vin this term is negative, so its magnitude is taken
            // later.
            double bucks = vout * (vin - vout) / (vin * fsw * RippleFraction * iout);
            // Boost example: 3.3 V to 5 V gives a duty of 0.34 and an input current of 0.5/0.66 ≈
            // 0.76 A at 0.5 A out. The inductor is then ≈ 4.94 µH, which rounds up to 5.6uH. For a
            // step-down the duty goes negative and the boost term is 0.
            double duty = 1 - vin / vout;
            double inputCurrent = vout > vin ? iout / (1 - duty) : iout;
            double boosts = vout > vin ? vin * duty / (fsw * RippleFraction * inputCurrent) : 0;
            double inductance = part.Kind switch
            {
                ConverterKind.Buck => bucks,
                ConverterKind.Boost => boosts,
                _ => Math.Max(Math.Abs(bucks), boosts)
            };
            double rippleA = RippleFraction * inputCurrent;
            // The non-buck formula floors the duty at 0.1. Both results are raised to at least 10
            // µF, as in both examples above, where about 1.1 µF and 3.4 µF become 10uF.
            double cout = part.Kind == ConverterKind.Buck
                ? rippleA / (8 * fsw * OutputRippleFraction * vout)
                : iout * Math.Max(duty, 0.1) / (fsw * OutputRippleFraction * vout);
            support.Add(new SupportComponent("L", "inductor", RoundUp(Math.Abs(inductance), E12), Format(RoundUp(Math.Abs(inductance), E12), "H")));
            support.Add(Capacitor("input capacitor", 10e-6));
            support.Add(Capacitor("output capacitor", RoundUp(Math.Max(cout, 10e-6), E6)));
            assumptions.Add(Inv($"output ripple {OutputRippleFraction * 100:0} % of {vout:0.###} V; input capacitor 10 uF"));
        }

        if (part.IsAdjustable)
        {
            double vref = part.FeedbackReferenceV ?? AssumedReferenceV;
            if (part.FeedbackReferenceV is null)
                assumptions.Add(Inv($"feedback reference {AssumedReferenceV:0.###} V (not stated for {part.Mpn})"));
            // Example: 5 V with a 0.8 V reference gives 10k·5.25 = 52.5k, whose nearest E96 step
            // is 52.3k.
            double top = Nearest(DividerBottomOhms * (vout / vref - 1), E96);
            support.Add(new SupportComponent("R", "feedback R1 (top)", top, Format(top, "")));
            support.Add(new SupportComponent("R", "feedback R2 (bottom)", DividerBottomOhms, Format(DividerBottomOhms, "")));
        }

        return (support, assumptions);
    }

    private static SupportComponent Capacitor(string role, double farads) => new("C", role, farads, Format(farads, "F"));

    private static readonly double[] E6 = [1.0, 1.5, 2.2, 3.3, 4.7, 6.8];
    private static readonly double[] E12 = [1.0, 1.2, 1.5, 1.8, 2.2, 2.7, 3.3, 3.9, 4.7, 5.6, 6.8, 8.2];
    private static readonly double[] E96 = Enumerable.Range(0, 96).Select(i => Math.Round(Math.Pow(10, i / 96.0), 2)).ToArray();

    /// <summary>The smallest series value at or above the value.</summary>
    private static double RoundUp(double value, double[] series)
    {
        // The 0.999 factor keeps a value that sits on a step, apart from float error, from jumping
        // to the next step. A value above 8.2 in its decade returns the next decade.
        if (value <= 0) return 0;
        double decade = Math.Pow(10, Math.Floor(Math.Log10(value)));
        foreach (double step in series)
            if (step * decade >= value * 0.999) return step * decade;
        return 10 * decade;
    }

    /// <summary>The series value nearest the value on a log scale.</summary>
    private static double Nearest(double value, double[] series)
    {
        if (value <= 0) return 0;
        double decade = Math.Pow(10, Math.Floor(Math.Log10(value)));
        // The appended 10.0 lets a value just below the next decade round up to it.
        return series.Append(10.0).Select(step => step * decade)
            .OrderBy(candidate => Math.Abs(Math.Log(candidate / value))).First();
    }

    /// <summary>Engineering notation as written on a part, e.g. 4.7u, 10k, 2.2uH.</summary>
    private static string Format(double value, string unit)
    {
        (double scale, string prefix)[] prefixes = [(1e6, "M"), (1e3, "k"), (1, ""), (1e-3, "m"), (1e-6, "u"), (1e-9, "n"), (1e-12, "p")];
        // Picks the largest prefix the value reaches, so 8.2e-6 with unit "H" prints "8.2uH".
        // Values under a picofarad, or zero, fall through to plain notation.
        foreach (var (scale, prefix) in prefixes)
            if (value >= scale * 0.999)
                return (value / scale).ToString("0.##", CultureInfo.InvariantCulture) + prefix + unit;
        return value.ToString("0.###", CultureInfo.InvariantCulture) + unit;
    }

    /// <summary>
    /// Formats the interpolated numbers with the invariant culture, so decimal points stay '.' in
    /// any locale.
    /// </summary>
    private static string Inv(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
