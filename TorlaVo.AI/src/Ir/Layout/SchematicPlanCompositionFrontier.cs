/*
 * Turns one to four intent discovery builds into a bounded, ordered list of candidate builds. Each
 * discovery becomes a seed domain that holds its realized occurrences and their variant candidate
 * IDs. Every seed's unchanged baseline is admitted first, then override vectors are admitted in
 * rounds of increasing override count. Within a round, seeds take turns, and within a seed the
 * index subsets of that size take turns. Admission stops at sixteen candidates; the next candidate
 * produced is kept as the first omitted one, and the result also carries the Cartesian count
 * summed over all seeds.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using TorlaVo.Core;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Produces the finite, disjoint discovery family, choice-vector
/// Cartesian product, primary-before-override admission order, and
/// frozen omission diagnostic.
/// </summary>
internal static class SchematicPlanCompositionFrontier
{
  internal const int MaximumIntentDiscoveryCount = 4;
  /// <summary>
  /// With at most four discoveries and room for sixteen admissions, every baseline always fits
  /// before any override is considered.
  /// </summary>
  internal const int MaximumCompleteBuildCount = 16;

  internal static SchematicPlanFrontierEnumeration Enumerate(
    IReadOnlyList<SchematicPlanCompositionDiscovery> discoveries)
  {
    ArgumentNullException.ThrowIfNull(discoveries);
    if (discoveries.Count == 0)
      throw new ArgumentException("At least one intent discovery build is required.", nameof(discoveries));
    if (discoveries.Count > MaximumIntentDiscoveryCount)
      throw new ArgumentException(
        "At most "
          + MaximumIntentDiscoveryCount.ToString(CultureInfo.InvariantCulture)
          + " intent discovery builds are permitted.",
        nameof(discoveries));
    if (discoveries.Any(discovery => discovery is null))
      throw new ArgumentException("Intent discovery builds cannot contain null.", nameof(discoveries));
    // Comparison is ordinal, so IDs that differ only by case count as distinct.
    if (discoveries.Select(discovery => discovery.IntentCandidateId).Distinct(StringComparer.Ordinal).Count()
      != discoveries.Count)
    {
      throw new ArgumentException("Intent discovery candidate IDs must be unique.", nameof(discoveries));
    }

    // Sorting by ID ordinally makes the admission order independent of the order of the caller's
    // list.
    var seedDomains = discoveries
      .OrderBy(discovery => discovery.IntentCandidateId, StringComparer.Ordinal)
      .Select(CreateSeedDomain)
      .ToArray();
    // The per-seed counts are summed, not multiplied, because each candidate derives from exactly
    // one seed; seeds with counts 12 and 1 give 13.
    var totalCartesianCount = seedDomains.Aggregate(
      BigInteger.Zero,
      (total, seed) => total + seed.CartesianCount);
    var admitted = new List<SchematicPlanFrontierCandidate>(MaximumCompleteBuildCount);
    SchematicPlanFrontierCandidate? firstOmittedCandidate = null;

    foreach (var seed in seedDomains)
    {
      if (!TryAdmit(Baseline(seed), admitted, ref firstOmittedCandidate))
        return Result(admitted, totalCartesianCount, firstOmittedCandidate);
    }

    // Count is at least one, so Max has input; if no seed has a realized occurrence this is zero
    // and only baselines are produced.
    var maximumOverrideCount = seedDomains.Max(seed => seed.Occurrences.Length);
    for (var overrideCount = 1; overrideCount <= maximumOverrideCount; overrideCount++)
    {
      var subsetQueues = seedDomains
        .Select(seed => Vectors(seed, overrideCount).GetEnumerator())
        .ToArray();
      try
      {
        bool any;
        // Each pass takes one vector from every seed that still has one and skips exhausted seeds,
        // so A with three vectors and B with one yields A1, B1, A2, A3. The round ends after a
        // pass that yields nothing.
        do
        {
          any = false;
          for (var seedIndex = 0; seedIndex < seedDomains.Length; seedIndex++)
          {
            if (!subsetQueues[seedIndex].MoveNext())
              continue;
            any = true;
            if (!TryAdmit(
                  Forced(seedDomains[seedIndex], subsetQueues[seedIndex].Current),
                  admitted,
                  ref firstOmittedCandidate))
            {
              return Result(admitted, totalCartesianCount, firstOmittedCandidate);
            }
          }
        } while (any);
      }
      finally
      {
        // This also runs on an early return, and disposing the outer iterators runs their own
        // finally blocks, which dispose the per-subset enumerators.
        foreach (var queue in subsetQueues)
          queue.Dispose();
      }
    }

    return Result(admitted, totalCartesianCount, firstOmittedCandidate);
  }

  private static SchematicPlanFrontierEnumeration Result(
    List<SchematicPlanFrontierCandidate> admitted,
    BigInteger totalCartesianCount,
    SchematicPlanFrontierCandidate? firstOmittedCandidate)
  {
    return new SchematicPlanFrontierEnumeration(admitted, totalCartesianCount, firstOmittedCandidate);
  }

  /// <summary>
  /// Adds while fewer than sixteen are admitted; otherwise it records the rejected candidate and
  /// returns false so the caller stops, which means at most one omitted candidate is ever produced.
  /// </summary>
  private static bool TryAdmit(
    SchematicPlanFrontierCandidate candidate,
    List<SchematicPlanFrontierCandidate> admitted,
    ref SchematicPlanFrontierCandidate? firstOmittedCandidate)
  {
    if (admitted.Count < MaximumCompleteBuildCount)
    {
      admitted.Add(candidate);
      return true;
    }

    firstOmittedCandidate = candidate;
    return false;
  }

  private static SchematicPlanFrontierCandidate Baseline(SeedDomain seed)
  {
    // The primary candidate keeps the discovery's ID and build result and uses the compatibility
    // choice vector.
    return new SchematicPlanFrontierCandidate(
      seed.IntentCandidateId,
      seed.Seed,
      SchematicPlanChoiceVector.Compatibility,
      IsPrimary: true,
      seed.DiscoveryBuildResult);
  }

  private static SchematicPlanFrontierCandidate Forced(
    SeedDomain seed,
    SchematicPlanChoiceVector vector)
  {
    // An override candidate gets an ID composed from the intent ID and its vector, and is built
    // without a discovery result.
    return new SchematicPlanFrontierCandidate(
      SchematicPlanFrontierCandidate.ComposedCandidateId(seed.IntentCandidateId, vector),
      seed.Seed,
      vector,
      IsPrimary: false);
  }

  private static SeedDomain CreateSeedDomain(SchematicPlanCompositionDiscovery discovery)
  {
    // A failed discovery build yields no occurrences, so its seed contributes only its baseline.
    // Single throws unless each realized entry has exactly one realization-phase observation.
    var occurrences = discovery.BuildResult.Succeeded
      ? discovery.BuildResult.OccurrenceCensus
        .Where(entry => entry.Disposition == SchematicPlanOccurrenceDisposition.Realized)
        .Select(entry => new OccurrenceDomain(
          entry.Occurrence,
          entry.Observations
            .Single(observation => observation.Phase == SchematicPlanOccurrencePhase.Realization)
            .Domain
            .CandidateIds
            .ToImmutableArray()))
        .ToArray()
      : [];
    // Each occurrence either keeps its default or takes one of its candidates, hence the +1;
    // occurrences with 2 and 3 candidates give 3 × 4 = 12, that is 1 baseline, 5 single overrides
    // and 6 pairs. No occurrences give 1.
    var count = occurrences.Aggregate(
      BigInteger.One,
      (product, occurrence) => product * (occurrence.CandidateIds.Length + 1));
    return new SeedDomain(discovery.Seed, discovery.BuildResult, occurrences, count);
  }

  private static IEnumerable<SchematicPlanChoiceVector> Vectors(
    SeedDomain seed,
    int overrideCount)
  {
    // A seed with fewer occurrences than the current override count contributes nothing to that
    // round.
    if (overrideCount > seed.Occurrences.Length)
      yield break;

    var subsetQueues = IndexCombinations(seed.Occurrences.Length, overrideCount)
      .Select(indices => VectorsForSubset(seed, indices).GetEnumerator())
      .ToArray();
    try
    {
      bool any;
      // Interleaves the subsets in lexicographic order one vector at a time, so each subset's
      // first choice comes before any subset's second.
      do
      {
        any = false;
        foreach (var queue in subsetQueues)
        {
          if (!queue.MoveNext())
            continue;
          any = true;
          yield return queue.Current;
        }
      } while (any);
    }
    finally
    {
      foreach (var queue in subsetQueues)
        queue.Dispose();
    }
  }

  private static IEnumerable<SchematicPlanChoiceVector> VectorsForSubset(
    SeedDomain seed,
    int[] occurrenceIndices)
  {
    // An occurrence with no candidate IDs makes this product empty, so its subset yields no
    // vectors.
    foreach (var overriddenIds in CandidateProducts(seed, occurrenceIndices, 0, ImmutableArray<string>.Empty))
    {
      var choices = new BlockVariantChoice[occurrenceIndices.Length];
      for (var position = 0; position < occurrenceIndices.Length; position++)
      {
        choices[position] = new BlockVariantChoice(
          seed.Occurrences[occurrenceIndices[position]].Occurrence,
          overriddenIds[position]);
      }
      yield return new SchematicPlanChoiceVector(choices);
    }
  }

  /// <summary>
  /// Yields the k-element index subsets of 0..n-1 in lexicographic order; for n = 3 and k = 2 that
  /// is [0,1], [0,2], [1,2].
  /// </summary>
  private static IEnumerable<int[]> IndexCombinations(int itemCount, int selectionCount)
  {
    var selected = new int[selectionCount];
    foreach (var result in Combine(0, 0))
      yield return result;

    IEnumerable<int[]> Combine(int start, int depth)
    {
      if (depth == selectionCount)
      {
        // The shared buffer is copied because later iterations overwrite it.
        yield return selected.ToArray();
        yield break;
      }

      var remaining = selectionCount - depth;
      // The upper bound leaves enough higher indices for the positions still to be filled.
      for (var index = start; index <= itemCount - remaining; index++)
      {
        selected[depth] = index;
        foreach (var result in Combine(index + 1, depth + 1))
          yield return result;
      }
    }
  }

  private static IEnumerable<ImmutableArray<string>> CandidateProducts(
    SeedDomain seed,
    IReadOnlyList<int> occurrenceIndices,
    int depth,
    ImmutableArray<string> selected)
  {
    if (depth == occurrenceIndices.Count)
    {
      yield return selected;
      yield break;
    }

    // The first occurrence varies slowest, so candidates [a,b] and [x] give [a,x] and then [b,x].
    foreach (var candidateId in seed.Occurrences[occurrenceIndices[depth]].CandidateIds)
    {
      // Add returns a new array, so sibling branches never see each other's selections.
      foreach (var product in CandidateProducts(
                 seed,
                 occurrenceIndices,
                 depth + 1,
                 selected.Add(candidateId)))
      {
        yield return product;
      }
    }
  }

  /// <summary>
  /// Per-discovery state: the seed, its discovery result, its realized occurrences in census order,
  /// and the number of choice vectors including the baseline.
  /// </summary>
  private sealed record SeedDomain(
    SchematicPlanCompositionSeed Seed,
    SchematicPlanBuildResult DiscoveryBuildResult,
    OccurrenceDomain[] Occurrences,
    BigInteger CartesianCount)
  {
    internal string IntentCandidateId => Seed.IntentCandidateId;
  }

  private sealed record OccurrenceDomain(
    BlockVariantOccurrence Occurrence,
    ImmutableArray<string> CandidateIds);
}
