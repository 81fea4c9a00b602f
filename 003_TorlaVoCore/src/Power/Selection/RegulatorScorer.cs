using System.Globalization;

namespace TorlaVo.Core.Power.Selection;

/// <summary>
/// Picks the regulator for a spec from proposed candidates. A candidate qualifies only when its
/// stated ratings show it meets the rail: same topology, input voltage inside its input range,
/// the output voltage it is fixed at (or can be set to), at least the rail current, and for a
/// linear part enough headroom above its dropout. A rating the candidate does not state cannot be
/// checked, so that candidate is refused. Among qualifying parts the one with the least current
/// headroom wins (the smallest part that does the job), ties by part number.
/// </summary>
public static class RegulatorScorer
{
    /// <summary>Output voltages closer than this are the same rail (1 %).</summary>
    private const double VoutTolerance = 0.01;

    public static (bool Ok, RegulatorCandidate? Chosen, IReadOnlyList<string> Reasons) Pick(
        RegulatorSpec spec, IReadOnlyList<RegulatorCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(candidates);
        var reasons = new List<string>();
        var qualified = new List<RegulatorCandidate>();
        foreach (RegulatorCandidate candidate in candidates)
        {
            string? refusal = Refusal(spec, candidate);
            if (refusal is null)
                qualified.Add(candidate);
            else
                reasons.Add($"{candidate.Mpn}: {refusal}");
        }

        if (qualified.Count == 0)
        {
            reasons.Insert(0, candidates.Count == 0
                ? "no candidate proposed"
                : Inv($"no candidate meets {spec.Kind} {spec.VinNominalV:0.###} V -> {spec.VoutV:0.###} V at {spec.IoutA:0.###} A"));
            return (false, null, reasons);
        }

        RegulatorCandidate chosen = qualified
            .OrderBy(c => c.IoutMaxA!.Value - spec.IoutA)
            .ThenBy(c => c.Mpn, StringComparer.Ordinal)
            .First();
        reasons.Insert(0, Inv($"{chosen.Mpn}: meets the rail ({chosen.IoutMaxA:0.###} A rated for {spec.IoutA:0.###} A)"));
        return (true, chosen, reasons);
    }

    /// <summary>Why the candidate does not meet the spec, or null when it does.</summary>
    private static string? Refusal(RegulatorSpec spec, RegulatorCandidate c)
    {
        if (c.Kind != spec.Kind)
            return $"{c.Kind} part, {spec.Kind} required";
        if (c.VinMaxV is null || c.IoutMaxA is null || c.VoutMinV is null)
            return "ratings not stated (input, output or current); cannot verify";
        if (spec.VinNominalV > c.VinMaxV)
            return Inv($"input {spec.VinNominalV:0.###} V above its {c.VinMaxV:0.###} V maximum");
        if (c.VinMinV is double vinMin && spec.VinNominalV < vinMin)
            return Inv($"input {spec.VinNominalV:0.###} V below its {vinMin:0.###} V minimum");
        if (c.IsAdjustable)
        {
            double max = c.VoutMaxV ?? double.PositiveInfinity;
            if (spec.VoutV < c.VoutMinV * (1 - VoutTolerance) || spec.VoutV > max * (1 + VoutTolerance))
                return Inv($"output {spec.VoutV:0.###} V outside its {c.VoutMinV:0.###}-{max:0.###} V range");
        }
        else if (Math.Abs(c.VoutMinV.Value - spec.VoutV) > spec.VoutV * VoutTolerance)
        {
            return Inv($"fixed {c.VoutMinV:0.###} V output, {spec.VoutV:0.###} V required");
        }

        if (c.IoutMaxA < spec.IoutA)
            return Inv($"rated {c.IoutMaxA:0.###} A, rail needs {spec.IoutA:0.###} A");
        if (spec.Kind == ConverterKind.Ldo && spec.VinNominalV - spec.VoutV < (c.DropoutV ?? 0))
            return Inv($"headroom {spec.VinNominalV - spec.VoutV:0.###} V below its {c.DropoutV:0.###} V dropout");
        if (spec.Kind == ConverterKind.Buck && spec.VoutV >= spec.VinNominalV)
            return "a buck cannot raise the input";
        if (spec.Kind == ConverterKind.Boost && spec.VoutV <= spec.VinNominalV)
            return "a boost cannot lower the input";
        return null;
    }

    private static string Inv(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
