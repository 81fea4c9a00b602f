/*
 * Exposes one Semantic Kernel function that ranks converter topologies for a single rail. Raw
 * numeric and text arguments are checked and turned into a rail requirement, a power source and a
 * priority ordering. These go to a TopologySelector built once per instance from a catalog, and
 * the recommendation is copied into private records that SpecialistToolJson serializes. Argument
 * problems come back as failure JSON strings, checked in a fixed order: non-finite numbers, rail
 * voltage, rail current, source bounds, source kind, then priorities.
 */
using System.ComponentModel;
using Microsoft.SemanticKernel;
using TorlaVo.Core.Power;
using TorlaVo.Core.Power.Catalog;
using TorlaVo.Core.Power.Requirements;
using TorlaVo.Core.Power.Selection;

namespace TorlaVo.AI.Specialists.Tools;

public sealed class TopologyAdvisorTools
{
    /// <summary>
    /// Serves both as the kernel function name and as the tool label passed to every failure and
    /// serialization helper.
    /// </summary>
    private const string ToolName = "recommend_topology";
    /// <summary>
    /// Negative sentinel for an unstated source voltage; ToBound maps any negative value to null,
    /// so 0 survives as a real bound.
    /// </summary>
    private const double UnknownBound = -1.0;

    /// <summary>
    /// Created once in the constructor and reused by every call on this instance.
    /// </summary>
    private readonly TopologySelector _selector;

    /// <summary>
    /// Uses the catalog exposed as RegulatorCatalog.Default.
    /// </summary>
    public TopologyAdvisorTools() : this(RegulatorCatalog.Default) { }

    public TopologyAdvisorTools(RegulatorCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        _selector = new TopologySelector(catalog);
    }

    [KernelFunction(ToolName)]
    [Description(
        "Ranks the four converter topologies (LDO, buck, boost, buck-boost) for one rail against the "
        + "user's priority ordering and returns the reasoned recommendation with per-topology feasibility, "
        + "cited reasons, and evidence (dissipationW, inputPowerW, efficiencyPct, partCount, unitCostUsd). "
        + "Feed railCurrentA from a preceding calc_power_budget result. Returns recommended "
        + "(topology name or null when nothing is feasible), options[], and summary[].")]
    public string RecommendTopology(
        [Description("The rail's net name (e.g. +3V3).")] string railNet,
        [Description("The rail's output voltage in volts (> 0).")] double railVoltageV,
        [Description("The rail's total load current in amps (>= 0), from the calc_power_budget roll-up.")] double railCurrentA,
        [Description("Source kind: Usb, Battery, DcJack, Adapter, or Unknown. Default Unknown.")] string sourceKind = "Unknown",
        [Description("Nominal source voltage in volts; negative = unstated. Default -1.")] double sourceVnomV = UnknownBound,
        [Description("Minimum source voltage in volts; negative = unstated (0 is a real brown-out floor). Default -1.")] double sourceVminV = UnknownBound,
        [Description("Maximum source voltage in volts; negative = unstated. Default -1.")] double sourceVmaxV = UnknownBound,
        [Description("Priority ordering over Size, Cost, Simplicity, Consumption, Efficiency (all five once, most-important first); comma, space, pipe, or slash separated, e.g. \"efficiency,cost,simplicity,size,consumption\" or \"efficiency|cost|simplicity|size|consumption\". Empty = neutral default.")] string priorities = "")
    {
        // Runs before any range check, so the comparisons below only ever see finite numbers; a
        // non-null result is already the failure JSON to return.
        string? nonFinite = SpecialistToolJson.RequireAllFinite(ToolName,
            (railVoltageV, nameof(railVoltageV)), (railCurrentA, nameof(railCurrentA)),
            (sourceVnomV, nameof(sourceVnomV)), (sourceVminV, nameof(sourceVminV)), (sourceVmaxV, nameof(sourceVmaxV)));
        if (nonFinite is not null) { return nonFinite; }
        // The negated form rejects both zero and negative voltages.
        if (!(railVoltageV > 0)) { return SpecialistToolJson.Fail($"{nameof(railVoltageV)} must be > 0.", ToolName); }
        if (railCurrentA < 0) { return SpecialistToolJson.Fail($"{nameof(railCurrentA)} must be >= 0.", ToolName); }
        // Nominal maps to the best-case input and minimum maps to the worst case, so sourceVminV =
        // 0 stays 0 while -1 becomes null.
        double? bestCaseInput = ToBound(sourceVnomV);
        double? worstCaseInput = ToBound(sourceVminV);
        double? abruptMaxInput = ToBound(sourceVmaxV);
        // The selector needs at least one known source voltage, and any single bound is enough.
        if (bestCaseInput is null && worstCaseInput is null && abruptMaxInput is null)
        {
            return SpecialistToolJson.Fail(
                $"the source needs at least one voltage bound ({nameof(sourceVnomV)}/{nameof(sourceVminV)}/{nameof(sourceVmaxV)}); a negative value means unstated.", ToolName);
        }
        if (!TryParseSourceKind(sourceKind, out PowerSourceKind kind))
        {
            return SpecialistToolJson.Fail(
                SpecialistToolJson.Inv($"unknown sourceKind '{sourceKind}'; use Usb, Battery, DcJack, Adapter, or Unknown."), ToolName);
        }
        if (!TryParsePriorities(priorities, out PriorityOrdering ordering, out string? priorityError))
        {
            // Both failure paths in TryParsePriorities set the error text, so it is non-null here.
            return SpecialistToolJson.Fail(priorityError!, ToolName);
        }
        // A null net name is replaced with an empty string.
        var rail = new RailRequirement { Net = railNet ?? "", VoltageV = railVoltageV };
        // The constructor order is worst case, best case, then max, which differs from the order
        // of the tool parameters.
        var source = new PowerSource(kind, worstCaseInput, bestCaseInput, abruptMaxInput);
        return SpecialistToolJson.Serialize(Project(_selector.Recommend(rail, source, railCurrentA, ordering)));
    }

    /// <summary>
    /// Copies options in the selector's order, swaps each enum kind for its display name, and
    /// scales the efficiency fraction to a percentage, e.g. 0.87 becomes 87.
    /// </summary>
    private static TopologyResult Project(TopologyRecommendation recommendation)
    {
        var options = new List<TopologyOptionResult>(recommendation.Options.Count);
        foreach (TopologyOption option in recommendation.Options)
        {
            TopologyEvidence evidence = option.Evidence;
            options.Add(new TopologyOptionResult(
                KindName(option.Kind),
                option.Feasible,
                option.Rank,
                option.Reasons,
                new TopologyEvidenceResult(
                    evidence.DissipationW,
                    evidence.InputPowerW,
                    evidence.EstimatedEfficiency * 100,
                    evidence.PartCount,
                    evidence.SizeScore,
                    evidence.SizeClass,
                    evidence.UnitCostUsd,
                    evidence.RepresentativePart)));
        }
        // Recommended is null when the selector found no feasible topology.
        return new TopologyResult(
            recommendation.Recommended is { } recommended ? KindName(recommended) : null,
            recommendation.RailCurrentA,
            options,
            recommendation.Summary);
    }

    private static double? ToBound(double value) => value < 0.0 ? null : value;

    private static bool TryParseSourceKind(string? text, out PowerSourceKind kind)
    {
        // Blank or missing text defaults to Unknown instead of failing.
        if (string.IsNullOrWhiteSpace(text))
        {
            kind = PowerSourceKind.Unknown;
            return true;
        }
        // The IsDefined check is needed because Enum.TryParse also accepts numeric strings such as
        // "42", which would yield an undefined enum value.
        return Enum.TryParse(text.Trim(), ignoreCase: true, out kind) && Enum.IsDefined(kind);
    }

    private static bool TryParsePriorities(string? text, out PriorityOrdering ordering, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            ordering = PriorityOrdering.Default;
            return true;
        }
        // Semicolons and tabs are accepted as separators alongside those named in the description.
        // Empty entries are dropped, so "cost, size" gives two tokens, not three.
        string[] tokens = text.Split([',', ' ', ';', '\t', '|', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var order = new List<DesignPriority>(tokens.Length);
        foreach (string token in tokens)
        {
            // IsDefined rejects numeric tokens that TryParse would otherwise accept; the first bad
            // token stops parsing.
            if (!Enum.TryParse(token, ignoreCase: true, out DesignPriority priority) || !Enum.IsDefined(priority))
            {
                ordering = PriorityOrdering.Default;
                error = SpecialistToolJson.Inv(
                    $"unknown priority '{token}'; use Size, Cost, Simplicity, Consumption, Efficiency.");
                return false;
            }
            order.Add(priority);
        }
        ordering = new PriorityOrdering { Order = order };
        // Validate applies the ordering's own rules, such as completeness or duplicates. Its
        // exception message becomes the error returned to the caller.
        try
        {
            ordering.Validate();
        }
        catch (PowerRequirementsException ex)
        {
            error = ex.Message;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Any kind outside the four named cases falls back to its enum name.
    /// </summary>
    private static string KindName(ConverterKind kind) => kind switch
    {
        ConverterKind.Ldo => "LDO",
        ConverterKind.Buck => "buck",
        ConverterKind.Boost => "boost",
        ConverterKind.BuckBoost => "buck-boost",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Shape of the serialized reply; property names in the JSON depend on SpecialistToolJson's
    /// serializer settings.
    /// </summary>
    private sealed record TopologyResult(
        string? Recommended,
        double RailCurrentA,
        IReadOnlyList<TopologyOptionResult> Options,
        IReadOnlyList<string> Summary);

    private sealed record TopologyOptionResult(
        string Kind,
        bool Feasible,
        int Rank,
        IReadOnlyList<string> Reasons,
        TopologyEvidenceResult Evidence);

    /// <summary>
    /// EfficiencyPct holds the percentage computed in Project, not the raw fraction, and
    /// UnitCostUsd may be null.
    /// </summary>
    private sealed record TopologyEvidenceResult(
        double DissipationW,
        double InputPowerW,
        double EfficiencyPct,
        int PartCount,
        double SizeScoreMm2,
        string SizeClass,
        double? UnitCostUsd,
        string RepresentativePart);
}
