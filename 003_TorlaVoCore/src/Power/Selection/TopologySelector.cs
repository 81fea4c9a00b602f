using System.Globalization;
using TorlaVo.Core.Power.Catalog;
using TorlaVo.Core.Power.Requirements;

namespace TorlaVo.Core.Power.Selection;

/// <summary>
/// Ranks the four converter topologies for one rail. A topology is feasible when the rail's
/// input range lets it work (an LDO or buck only steps down, a boost only up, a buck-boost both)
/// and a catalog part of that kind qualifies (<see cref="RegulatorScorer"/>) at the nominal,
/// lowest and highest stated input. Feasible topologies are ordered by the user's priorities,
/// most important first: size by footprint area, cost and simplicity by part count, consumption
/// by input power, efficiency by efficiency.
/// </summary>
public sealed class TopologySelector
{
    // Assumed full-load efficiencies of the switchers (no catalog figure is stated).
    private const double BuckEfficiency = 0.90;
    private const double BoostEfficiency = 0.88;
    private const double BuckBoostEfficiency = 0.85;

    // Footprint areas (mm²) the size score sums: a regulator, a passive, an inductor.
    private const double RegulatorAreaMm2 = 9;
    private const double PassiveAreaMm2 = 2;
    private const double InductorAreaMm2 = 16;

    private readonly RegulatorCatalog _catalog;

    public TopologySelector(RegulatorCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        _catalog = catalog;
    }

    public TopologyRecommendation Recommend(RailRequirement rail, PowerSource source, double railCurrentA, PriorityOrdering priorities)
    {
        ArgumentNullException.ThrowIfNull(rail);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(priorities);
        double vout = rail.VoltageV ?? throw new ArgumentException("The rail has no voltage.", nameof(rail));
        double vnom = source.VnomV ?? source.VminV ?? source.VmaxV ?? throw new ArgumentException("The source states no voltage.", nameof(source));
        double vmin = source.VminV ?? vnom;
        double vmax = source.VmaxV ?? vnom;
        double pout = vout * railCurrentA;

        var options = new List<TopologyOption>();
        foreach (ConverterKind kind in Enum.GetValues<ConverterKind>())
        {
            options.Add(Evaluate(kind, vmin, vnom, vmax, vout, railCurrentA, pout));
        }

        var ranked = options.Where(o => o.Feasible).OrderBy(o => 0, Comparer<int>.Default);
        foreach (DesignPriority priority in priorities.Order)
        {
            ranked = priority switch
            {
                DesignPriority.Size => ranked.ThenBy(o => o.Evidence.SizeScore),
                DesignPriority.Cost => ranked.ThenBy(o => o.Evidence.UnitCostUsd ?? double.MaxValue).ThenBy(o => o.Evidence.PartCount),
                DesignPriority.Simplicity => ranked.ThenBy(o => o.Evidence.PartCount),
                DesignPriority.Consumption => ranked.ThenBy(o => o.Evidence.InputPowerW),
                _ => ranked.ThenByDescending(o => o.Evidence.EstimatedEfficiency),
            };
        }

        var order = ranked.ThenBy(o => o.Kind).ToList();
        var result = options
            .Select(o => o with { Rank = o.Feasible ? order.IndexOf(o) + 1 : 0 })
            .OrderBy(o => o.Feasible ? o.Rank : int.MaxValue).ThenBy(o => o.Kind)
            .ToList();
        ConverterKind? recommended = order.Count > 0 ? order[0].Kind : null;

        var summary = new List<string>
        {
            Inv($"Rail {rail.Net} {vout:0.###} V at {railCurrentA:0.###} A ({pout:0.###} W) from a {source.Kind} source of {vmin:0.###}-{vmax:0.###} V (nominal {vnom:0.###} V)."),
            Inv($"Priorities, most important first: {string.Join(", ", priorities.Order)}."),
            recommended is { } best
                ? Inv($"Recommended: {best} with {result[0].Evidence.RepresentativePart}, {result[0].Evidence.EstimatedEfficiency * 100:0.#} % efficient, {result[0].Evidence.DissipationW:0.###} W dissipated.")
                : "No topology is feasible for this rail with the catalog's parts.",
        };
        return new TopologyRecommendation(recommended, railCurrentA, result, summary);
    }

    private TopologyOption Evaluate(ConverterKind kind, double vmin, double vnom, double vmax, double vout, double iout, double pout)
    {
        var reasons = new List<string>();
        bool direction = kind switch
        {
            ConverterKind.Ldo or ConverterKind.Buck => vmin > vout,
            ConverterKind.Boost => vmax < vout,
            _ => true,
        };
        if (!direction)
        {
            reasons.Add(kind == ConverterKind.Boost
                ? Inv($"a boost only steps up, but the input reaches {vmax:0.###} V against the {vout:0.###} V rail")
                : Inv($"a {kind} only steps down, but the input falls to {vmin:0.###} V against the {vout:0.###} V rail"));
        }

        var candidates = _catalog.Entries.Where(entry => entry.Kind == kind).ToList();
        RegulatorCandidate? part = null;
        IReadOnlyList<string> supportAssumptions = [];
        int supportCount = 0;
        bool inductor = kind != ConverterKind.Ldo;
        var spec = new RegulatorSpec(kind, vnom, vout, iout);
        (bool ok, RegulatorCandidate? chosen, IReadOnlyList<string> why) = RegulatorScorer.Pick(spec, candidates);
        if (ok && chosen is not null)
        {
            // The part must also hold at both ends of the input range.
            foreach (double vin in new[] { vmin, vmax }.Distinct())
            {
                var edge = RegulatorScorer.Pick(spec with { VinNominalV = vin }, [chosen]);
                if (!edge.Ok)
                {
                    ok = false;
                    reasons.Add(Inv($"{chosen.Mpn} does not hold at {vin:0.###} V input: {string.Join("; ", edge.Reasons)}"));
                }
            }

            part = chosen;
            (IReadOnlyList<SupportComponent> support, supportAssumptions) = PassiveSizer.Size(spec, chosen);
            supportCount = support.Count;
        }
        else
        {
            reasons.AddRange(why);
        }

        double efficiency = kind switch
        {
            ConverterKind.Ldo => vout / vnom,
            ConverterKind.Buck => BuckEfficiency,
            ConverterKind.Boost => BoostEfficiency,
            _ => BuckBoostEfficiency,
        };
        double inputPower = efficiency > 0 ? pout / efficiency : 0;
        int partCount = 1 + supportCount;
        double size = RegulatorAreaMm2 + (inductor ? InductorAreaMm2 + Math.Max(0, supportCount - 1) * PassiveAreaMm2 : supportCount * PassiveAreaMm2);
        bool feasible = direction && ok && part is not null;
        if (feasible)
        {
            reasons.Add(Inv($"{part!.Mpn} qualifies over {vmin:0.###}-{vmax:0.###} V input at {iout:0.###} A"));
            reasons.AddRange(supportAssumptions.Select(a => "assumption: " + a));
        }

        var evidence = new TopologyEvidence(
            DissipationW: Math.Max(0, inputPower - pout),
            InputPowerW: inputPower,
            EstimatedEfficiency: efficiency,
            PartCount: partCount,
            SizeScore: size,
            SizeClass: size < 20 ? "small" : size < 40 ? "medium" : "large",
            UnitCostUsd: null,
            RepresentativePart: part?.Mpn ?? candidates.FirstOrDefault()?.Mpn ?? "none in catalog");
        return new TopologyOption(kind, feasible, 0, reasons, evidence);
    }

    private static string Inv(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}

/// <summary>The ranked topologies of one rail; <see cref="Recommended"/> is null when none is feasible.</summary>
public sealed record TopologyRecommendation(
    ConverterKind? Recommended,
    double RailCurrentA,
    IReadOnlyList<TopologyOption> Options,
    IReadOnlyList<string> Summary);

/// <summary>One topology's verdict: feasible or not, its rank among the feasible (0 when not), why, and its figures.</summary>
public sealed record TopologyOption(
    ConverterKind Kind,
    bool Feasible,
    int Rank,
    IReadOnlyList<string> Reasons,
    TopologyEvidence Evidence);

/// <summary>
/// The figures a topology is ranked on: dissipation and input power in W, efficiency as a
/// fraction, part count, footprint area (mm²) and its class, unit cost when known, and the
/// catalog part they were computed for.
/// </summary>
public sealed record TopologyEvidence(
    double DissipationW,
    double InputPowerW,
    double EstimatedEfficiency,
    int PartCount,
    double SizeScore,
    string SizeClass,
    double? UnitCostUsd,
    string RepresentativePart);
