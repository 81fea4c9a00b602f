namespace TorlaVo.Specification;

/// <summary>
/// A power rail of the design views: its converter topology, the entered voltages, efficiency,
/// limits and per-mode load currents, and the assumptions behind them. Blank values stay unknown.
/// </summary>
public sealed record SpecificationPowerRail(
    string Id,
    string Title,
    string Topology,
    decimal? InputVoltageV,
    decimal? OutputVoltageV,
    decimal? EfficiencyPercent,
    decimal? GroundCurrentMa,
    decimal? SourceLimitMa,
    decimal? OutputLimitMa,
    decimal? ActiveCurrentMa,
    decimal? SleepCurrentMa,
    decimal? StartupCurrentMa,
    decimal? CapacitanceUf,
    decimal? RiseTimeMs,
    string Assumptions,
    IReadOnlyList<string> RelatedObjectIds)
{
    public static IReadOnlyList<string> Topologies { get; } = ["Undecided", "Linear regulator", "Switching converter"];
    public static IReadOnlyList<string> Modes { get; } = ["Active", "Sleep", "Startup"];
}
