/*
 * Two Semantic Kernel functions compute a supply rail's current and power budget and a linear
 * regulator's dissipation from the figures the caller passes, returning JSON text built by
 * SpecialistToolJson. Each method checks its inputs in a fixed order: finiteness, then ranges,
 * then parsing. On bad input it returns the SpecialistToolJson.Fail string instead of throwing, so
 * the model receives the reason as its tool result.
 */
using System.ComponentModel;
using System.Globalization;
using Microsoft.SemanticKernel;

namespace TorlaVo.AI.Specialists.Tools;

/// <summary>
/// The power specialist's engine-free calculators: a rail's current and power roll-up with its
/// design margin, and a linear regulator's dissipation. Pure arithmetic over the figures given;
/// every result echoes nothing it did not compute.
/// </summary>
public sealed class PowerCalculationTools
{
    /// <summary>
    /// These names are both the function names the model calls and the tool tag passed to every
    /// Fail and RequireAllFinite call, so renaming one changes what the model sees.
    /// </summary>
    private const string BudgetToolName = "calc_power_budget";
    private const string LdoToolName = "calc_ldo_dissipation";

    [KernelFunction(BudgetToolName)]
    [Description("Rolls one rail's loads up: total current (mA and A), the rail power in W, and the budget current with a design margin. loads lists each load as reference=mA, comma or semicolon separated, e.g. \"U1=120, U2=35.5\".")]
    public string CalcPowerBudget(
        [Description("The rail's net name (e.g. +3V3).")] string railNet = "",
        [Description("The rail's voltage in volts (> 0).")] double railVoltageV = -1,
        [Description("The rail's loads as reference=mA pairs, e.g. \"U1=120, U2=35.5\".")] string loads = "",
        [Description("Design margin in percent added to the total current (>= 0). Default 20.")] double marginPct = 20)
    {
        // Finiteness is checked first because an infinite voltage or margin would pass the range
        // checks below.
        string? nonFinite = SpecialistToolJson.RequireAllFinite(BudgetToolName, (railVoltageV, nameof(railVoltageV)), (marginPct, nameof(marginPct)));
        if (nonFinite is not null) { return nonFinite; }
        // Written as a negated comparison so NaN is refused as well; the default of -1 means an
        // omitted voltage is always rejected.
        if (!(railVoltageV > 0)) { return SpecialistToolJson.Fail($"{nameof(railVoltageV)} must be > 0.", BudgetToolName); }
        if (marginPct < 0) { return SpecialistToolJson.Fail($"{nameof(marginPct)} must be >= 0.", BudgetToolName); }
        var parsed = new List<LoadCurrent>();
        // Splitting on both comma and semicolon with empty entries removed lets trailing or
        // doubled separators through; null loads are treated as empty text and reach the no-loads
        // error.
        foreach (string entry in (loads ?? string.Empty).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The entry is split at its first '=' only, and an optional "mA" suffix in any case is
            // stripped before the invariant-culture parse, so "U1=120mA" and "U1 = 120" are both
            // accepted; one bad entry fails the whole call.
            string[] pair = entry.Split('=', 2, StringSplitOptions.TrimEntries);
            if (pair.Length != 2 || pair[0].Length == 0
                || !double.TryParse(pair[1].Replace("mA", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double ma)
                || !double.IsFinite(ma) || ma < 0)
            {
                return SpecialistToolJson.Fail(SpecialistToolJson.Inv($"load '{entry}' is not reference=mA with a non-negative current."), BudgetToolName);
            }

            parsed.Add(new LoadCurrent(pair[0], ma));
        }

        if (parsed.Count == 0)
        {
            return SpecialistToolJson.Fail("no loads given; list them as reference=mA, e.g. \"U1=120, U2=35.5\".", BudgetToolName);
        }

        // For example, "U1=120, U2=35.5" at 3.3 V with a 20% margin gives a total of 155.5 mA and
        // a power of 0.51315 W, a budget current of 186.6 mA and a budget power of 0.61578 W.
        double totalMa = parsed.Sum(l => l.CurrentMa);
        double budgetMa = totalMa * (1 + marginPct / 100);
        return SpecialistToolJson.Serialize(new BudgetResult(
            railNet ?? string.Empty, parsed, totalMa, totalMa / 1000, railVoltageV * totalMa / 1000,
            marginPct, budgetMa, budgetMa / 1000, railVoltageV * budgetMa / 1000));
    }

    [KernelFunction(LdoToolName)]
    [Description("A linear regulator's dissipation (W), efficiency (%) and input power (W) for an input voltage, output voltage and load current.")]
    public string CalcLdoDissipation(
        [Description("Input voltage in volts (> output voltage).")] double vinV,
        [Description("Output voltage in volts (> 0).")] double voutV,
        [Description("Load current in amps (>= 0).")] double currentA)
    {
        string? nonFinite = SpecialistToolJson.RequireAllFinite(LdoToolName, (vinV, nameof(vinV)), (voutV, nameof(voutV)), (currentA, nameof(currentA)));
        if (nonFinite is not null) { return nonFinite; }
        // NaN fails both comparisons, so it is refused even without the finite check; equal input
        // and output voltages are rejected too.
        if (!(voutV > 0) || !(vinV > voutV)) { return SpecialistToolJson.Fail("need vinV > voutV > 0.", LdoToolName); }
        if (currentA < 0) { return SpecialistToolJson.Fail($"{nameof(currentA)} must be >= 0.", LdoToolName); }
        // For example, 5 V in, 3.3 V out and 0.5 A give a dissipation of 0.85 W, an efficiency of
        // 66% and an input power of 2.5 W.
        return SpecialistToolJson.Serialize(new LdoResult((vinV - voutV) * currentA, voutV / vinV * 100, vinV * currentA));
    }

    private sealed record LoadCurrent(string Reference, double CurrentMa);

    /// <summary>
    /// The parsed loads are echoed back in input order beside the totals, so a reply can cite every
    /// figure it states.
    /// </summary>
    private sealed record BudgetResult(
        string RailNet,
        IReadOnlyList<LoadCurrent> Loads,
        double TotalCurrentMa,
        double TotalCurrentA,
        double PowerW,
        double MarginPct,
        double BudgetCurrentMa,
        double BudgetCurrentA,
        double BudgetPowerW);

    private sealed record LdoResult(double DissipationW, double EfficiencyPct, double InputPowerW);
}
