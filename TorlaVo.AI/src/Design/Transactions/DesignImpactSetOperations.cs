/*
 * Combines and compares design impact sets. Union merges several sets into one, removing
 * duplicates per component, and Covers checks component by component that one set contains
 * another. DesignTransaction uses them together to check that what participants observed stays
 * within the declared impact.
 */
using System.Text.Json;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.AI.Design.Transactions;

internal static class DesignImpactSetOperations
{
    internal static DesignImpactSet Union(IEnumerable<DesignImpactSet> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Materialized once, so the source is enumerated a single time for all four projections.
        var concrete = values.ToArray();
        return new DesignImpactSet(
            concrete.SelectMany(value => value.DesignObjectIds).Distinct().ToArray(),
            concrete.SelectMany(value => value.ArtifactKinds).Distinct(StringComparer.Ordinal).ToArray(),
            concrete.SelectMany(value => value.DomainArtifactRefIds).Distinct().ToArray(),
            concrete.SelectMany(value => value.PolicySelectors).Distinct().ToArray());
    }

    /// <summary>
    /// True when every id, kind, domain reference and policy selector of the inner set also
    /// stands in the outer one.
    /// </summary>
    internal static bool Covers(DesignImpactSet outer, DesignImpactSet inner)
    {
        ArgumentNullException.ThrowIfNull(outer);
        ArgumentNullException.ThrowIfNull(inner);
        // An empty inner set is covered by any outer set, including an empty one.
        return inner.DesignObjectIds.All(outer.DesignObjectIds.Contains) &&
            inner.ArtifactKinds.All(kind => outer.ArtifactKinds.Contains(kind, StringComparer.Ordinal)) &&
            inner.DomainArtifactRefIds.All(outer.DomainArtifactRefIds.Contains) &&
            inner.PolicySelectors.All(outer.PolicySelectors.Contains);
    }

    internal static DesignImpactSet Empty() => new(
        Array.Empty<StableDesignId>(),
        Array.Empty<string>(),
        Array.Empty<DomainArtifactRefId>(),
        Array.Empty<DesignPolicySelector>());
}
