namespace TorlaVo.Specification;

/// <summary>The mission energy budget: the mission window, the usable source energy, the source assumptions and one row per load mode.</summary>
public sealed record SpecificationEnergyBudget(
    decimal? WindowHours,
    decimal? UsableSourceEnergyMwh,
    string SourceAssumptions,
    IReadOnlyList<SpecificationEnergyLoad> Loads);

/// <summary>
/// One load mode of the energy budget: its source-side average power while active, its active hours
/// in the window, the assumptions behind them, the objects it belongs to and, for modes that cannot
/// run together, their exclusive group.
/// </summary>
public sealed record SpecificationEnergyLoad(
    string Id,
    string Title,
    decimal? SourcePowerMw,
    decimal? ActiveHours,
    string Assumptions,
    IReadOnlyList<string> RelatedObjectIds,
    string? ExclusiveModeGroup = null);
