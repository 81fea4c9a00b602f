using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

/// <summary>
/// The mission energy of the design views' budget: each load row's source-side power times its
/// active hours, summed; the total and source margin are unknown while any row is.
/// </summary>
public sealed record SpecificationEnergyEstimate(decimal KnownEnergyMwh, int UnknownLoads, decimal? TotalEnergyMwh, decimal? SourceMarginMwh)
{
    /// <summary>Validates the views against the revision, then sums the budget's rows.</summary>
    public static SpecificationEnergyEstimate Calculate(SpecificationDesignViews views, DesignRevisionRoot root)
    {
        ArgumentNullException.ThrowIfNull(views);
        views.Validate(root);
        var energies = views.Energy.Loads.Select(load => load.SourcePowerMw * load.ActiveHours).ToArray();
        var known = energies.Sum(value => value ?? 0m);
        var unknown = energies.Count(value => value is null);
        decimal? total = unknown == 0 ? known : null;
        return new(known, unknown, total, views.Energy.UsableSourceEnergyMwh - total);
    }
}
