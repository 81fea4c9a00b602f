/*
 * Chooses one package candidate: keeps those the constraint admits, orders them by the
 * constraint's preferred ordering and returns the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorlaVo.AI.Ir.Synthesis.Packaging;

public static class PackagePicker
{
    public static PackageCandidate? Pick(IReadOnlyList<PackageCandidate> candidates, PackageConstraint constraint)
    {
        if (candidates.Count == 0) return null;

        var admitted = candidates.Where(c => constraint.Admits(c.Profile)).ToList();
        // If the constraint admits no candidate, this falls back to the whole list, so a non-empty
        // input still yields a pick.
        var pool = admitted.Count > 0 ? admitted : (IReadOnlyList<PackageCandidate>)candidates;

        return constraint.Preference == PackagePreference.SizeFirst
            ? OrderBySizeFirst(pool).First()
            : OrderBySolderabilityFirst(pool).First();
    }

    /// <summary>
    /// Lower tier wins, then no forced microvia (false sorts before true), lower cost, then larger
    /// area; the symbol ID breaks any remaining ties deterministically.
    /// </summary>
    private static IOrderedEnumerable<PackageCandidate> OrderBySolderabilityFirst(IReadOnlyList<PackageCandidate> candidates) =>
        candidates
            .OrderBy(c => c.Profile.Tier)
            .ThenBy(c => c.Profile.ForcesMicrovia)
            .ThenBy(c => c.Profile.AssemblyCostFactor)
            .ThenByDescending(c => c.Profile.NominalAreaMm2)
            .ThenBy(c => c.SymbolLibId, StringComparer.Ordinal);

    /// <summary>
    /// Smallest nominal area wins; cost and tier only break ties.
    /// </summary>
    private static IOrderedEnumerable<PackageCandidate> OrderBySizeFirst(IReadOnlyList<PackageCandidate> candidates) =>
        candidates
            .OrderBy(c => c.Profile.NominalAreaMm2)
            .ThenBy(c => c.Profile.AssemblyCostFactor)
            .ThenBy(c => c.Profile.Tier)
            .ThenBy(c => c.SymbolLibId, StringComparer.Ordinal);
}
