/*
 * Builds and checks the result record for one schematic plan attempt: a per-occurrence census
 * entry that must match one of five disposition shapes, and an overall result that is either a
 * plan or a typed failure. Each census entry sorts its observations by phase and then validates
 * them against its disposition, so any entry that exists already has a consistent shape. The build
 * result collects those entries, rejects nulls and duplicate occurrences, and sorts them ordinally
 * by instance and occurrence ID. It then cross-checks them against the requested choice vector. On
 * success it requires the applied vector to equal one rebuilt from the census; on failure it
 * requires at least one root-cause rejection.
 */
namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// One typed census entry per requested occurrence.
///
/// An expected rejection is data rather than an exception. When present, the
/// application receives the exact phase, requested candidate, and domain that
/// caused the rejection.
///
/// Phase discipline is exact and immutable:
/// <list type="bullet">
/// <item><description>A realized occurrence has measurement and realization observations
/// whose domain fingerprint and applied candidate are reproducible.</description></item>
/// <item><description>An occurrence that has not yet been seen during a fixpoint can be
/// emitted with no externally owned observation; it has no resolved candidate.</description></item>
/// <item><description>A forced candidate absent from the valid domain is decided only
/// while measuring the occurrence.</description></item>
/// </list>
/// </summary>
public sealed class SchematicPlanOccurrenceCensusEntry
{
    /// <summary>
    /// Validation happens entirely here, before any property is assigned, so a thrown exception
    /// leaves no partially built entry; the observation sequence is enumerated once and copied.
    /// </summary>
    internal SchematicPlanOccurrenceCensusEntry(
        BlockVariantOccurrence occurrence,
        string? forcedCandidateId,
        string? appliedCandidateId,
        SchematicPlanOccurrenceDisposition disposition,
        IEnumerable<SchematicPlanOccurrenceObservation> observations)
    {
        ArgumentNullException.ThrowIfNull(occurrence);
        ArgumentNullException.ThrowIfNull(observations);

        // A null ID means "not forced" or "nothing applied", but a present ID must hold visible
        // characters, so "" or "  " is refused rather than read as absent.
        if (forcedCandidateId is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(forcedCandidateId);
        }

        if (appliedCandidateId is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(appliedCandidateId);
        }

        // Rejects numeric casts such as (SchematicPlanOccurrenceDisposition)99 that the switch in
        // ValidateState would otherwise only reach at its default.
        if (!Enum.IsDefined(disposition))
        {
            throw new ArgumentOutOfRangeException(nameof(disposition));
        }

        var sortedObservations = new List<SchematicPlanOccurrenceObservation>();
        var seenPhases = new HashSet<SchematicPlanOccurrencePhase>();
        foreach (var observation in observations)
        {
            if (observation is null)
            {
                throw new ArgumentException(
                    "Occurrence observations cannot contain null.",
                    nameof(observations));
            }

            // Each phase may be observed at most once, so a valid entry holds zero, one or two
            // observations.
            if (!seenPhases.Add(observation.Phase))
            {
                throw new ArgumentException(
                    $"Occurrence '{occurrence.BlockInstanceId}/{occurrence.OccurrenceId}' has duplicate " +
                    $"'{observation.Phase}' observations.",
                    nameof(observations));
            }

            sortedObservations.Add(observation);
        }

        // The shape checks below read phases by index, so sorting here makes input order
        // irrelevant: a realization passed before its measurement is still checked as measurement
        // first.
        sortedObservations.Sort((left, right) => left.Phase.CompareTo(right.Phase));

        ValidateState(
            forcedCandidateId,
            appliedCandidateId,
            disposition,
            sortedObservations);

        Occurrence = occurrence;
        ForcedCandidateId = forcedCandidateId;
        AppliedCandidateId = appliedCandidateId;
        Disposition = disposition;
        // The list is copied into an array before wrapping, so later changes to the caller's
        // sequence cannot alter Observations.
        Observations = Array.AsReadOnly(sortedObservations.ToArray());
    }

    public BlockVariantOccurrence Occurrence { get; }

    /// <summary>
    /// The candidate ID the request forced on this occurrence, or null when the occurrence was not
    /// requested; SchematicPlanBuildResult checks it against the request vector.
    /// </summary>
    public string? ForcedCandidateId { get; }

    /// <summary>
    /// The exact candidate applied by the schematic. It is present only for a
    /// fully realized entry.
    /// </summary>
    public string? AppliedCandidateId { get; }

    public SchematicPlanOccurrenceDisposition Disposition { get; }

    /// <summary>Complete attempt sequence for this occurrence.
    /// During an ongoing fixpoint search this may be empty.</summary>
    public IReadOnlyList<SchematicPlanOccurrenceObservation> Observations { get; }

    /// <summary>
    /// Dispatches to one shape check per disposition after a shared rule; any defined disposition
    /// without a case here is rejected at the default branch.
    /// </summary>
    private static void ValidateState(
        string? forcedCandidateId,
        string? appliedCandidateId,
        SchematicPlanOccurrenceDisposition disposition,
        List<SchematicPlanOccurrenceObservation> observations)
    {
        // This shared check means the non-realized validators below need not look at the applied
        // ID at all.
        if (disposition != SchematicPlanOccurrenceDisposition.Realized && appliedCandidateId is not null)
        {
            throw new ArgumentException("Only a realized occurrence may carry an applied candidate.");
        }

        switch (disposition)
        {
            case SchematicPlanOccurrenceDisposition.Realized:
                ValidateRealized(forcedCandidateId, appliedCandidateId, observations);
                break;
            case SchematicPlanOccurrenceDisposition.OccurrenceNotRealized:
                ValidateOccurrenceNotRealized(forcedCandidateId, observations);
                break;
            case SchematicPlanOccurrenceDisposition.CandidateUnavailable:
                ValidateCandidateUnavailable(forcedCandidateId, observations);
                break;
            case SchematicPlanOccurrenceDisposition.CandidateDomainChanged:
                ValidateCandidateDomainChanged(forcedCandidateId, observations);
                break;
            case SchematicPlanOccurrenceDisposition.LocalGeometryRejected:
                ValidateLocalGeometryRejected(forcedCandidateId, observations);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(disposition));
        }
    }

    private static void ValidateRealized(
        string? forcedCandidateId,
        string? appliedCandidateId,
        List<SchematicPlanOccurrenceObservation> observations)
    {
        // Example: measurement and realization both resolve "c1" under domain identity "d7",
        // neither rejects, and applied is "c1"; any differing identity, a rejection, or applied
        // "c2" fails.
        if (appliedCandidateId is null ||
            observations.Count != 2 ||
            observations[0].Phase != SchematicPlanOccurrencePhase.Measurement ||
            observations[1].Phase != SchematicPlanOccurrencePhase.Realization ||
            observations.Any(observation => observation.Rejection is not null) ||
            !observations[0].Domain.StableIdentity.Equals(observations[1].Domain.StableIdentity, StringComparison.Ordinal) ||
            !appliedCandidateId.Equals(observations[1].ResolvedCandidateId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Realized requires stable measurement/realization domains and the applied realization candidate.");
        }

        // Only the realization's resolved ID is tied to the applied ID above, so this extra loop
        // also pins the measurement's resolved ID when a candidate was forced.
        if (forcedCandidateId is not null && observations.Any(
            observation => !forcedCandidateId.Equals(observation.ResolvedCandidateId, StringComparison.Ordinal)))
        {
            throw new ArgumentException("A realized forced occurrence must resolve the forced ID in both phases.");
        }
    }

    private static void ValidateOccurrenceNotRealized(
        string? forcedCandidateId,
        List<SchematicPlanOccurrenceObservation> observations)
    {
        // Valid shapes: no observations with a forced ID (seen nowhere yet), or exactly one
        // non-rejecting measurement that resolved a candidate, equal to the forced ID when one
        // exists; an unforced entry with no observations fails.
        if (observations.Count > 1 ||
            (observations.Count == 0 && forcedCandidateId is null) ||
            (observations.Count == 1 &&
             (observations[0].Phase != SchematicPlanOccurrencePhase.Measurement ||
              observations[0].ResolvedCandidateId is null ||
              observations[0].Rejection is not null ||
              (forcedCandidateId is not null &&
               observations.Any(observation =>
                   !forcedCandidateId.Equals(observation.ResolvedCandidateId, StringComparison.Ordinal))))))
        {
            throw new ArgumentException(
                "OccurrenceNotRealized requires an unseen forced occurrence or one completed measurement only.");
        }
    }

    private static void ValidateCandidateUnavailable(
        string? forcedCandidateId,
        List<SchematicPlanOccurrenceObservation> observations)
    {
        // The domain must not contain the forced ID; that is what separates this shape from a
        // measurement-only LocalGeometryRejected, whose domain must contain it.
        if (forcedCandidateId is null ||
            observations.Count != 1 ||
            observations[0].Phase != SchematicPlanOccurrencePhase.Measurement ||
            observations[0].ResolvedCandidateId is not null ||
            observations[0].Rejection != SchematicPlanOccurrenceDisposition.CandidateUnavailable ||
            observations[0].Domain.CandidateIds.Contains(forcedCandidateId, StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "CandidateUnavailable requires one rejecting measurement whose domain omits the forced ID.");
        }
    }

    private static void ValidateCandidateDomainChanged(
        string? forcedCandidateId,
        List<SchematicPlanOccurrenceObservation> observations)
    {
        // The domain identity must differ between the two phases here, which is the opposite of
        // the Realized rule; the realization resolves nothing and carries the
        // CandidateDomainChanged rejection.
        if (observations.Count != 2 ||
            observations[0].Phase != SchematicPlanOccurrencePhase.Measurement ||
            observations[1].Phase != SchematicPlanOccurrencePhase.Realization ||
            observations[0].ResolvedCandidateId is null ||
            observations[0].Rejection is not null ||
            observations[1].ResolvedCandidateId is not null ||
            observations[1].Rejection != SchematicPlanOccurrenceDisposition.CandidateDomainChanged ||
            observations[0].Domain.StableIdentity.Equals(observations[1].Domain.StableIdentity, StringComparison.Ordinal) ||
            (forcedCandidateId is not null &&
             !forcedCandidateId.Equals(observations[0].ResolvedCandidateId, StringComparison.Ordinal)))
        {
            throw new ArgumentException(
                "CandidateDomainChanged requires a resolved measurement and one rejecting realization with a different domain.");
        }
    }

    private static void ValidateLocalGeometryRejected(
        string? forcedCandidateId,
        List<SchematicPlanOccurrenceObservation> observations)
    {
        // The exact shape is a measurement-only rejection or a prior
        // successful measurement followed by a matching realization-only
        // rejection.
        if (forcedCandidateId is null ||
            observations.Count is < 1 or > 2)
        {
            throw new ArgumentException(
                "LocalGeometryRejected requires an exact forced candidate and one rejecting phase.");
        }

        // The last observation after the phase sort is the rejecting one whether the entry has one
        // or two observations.
        var terminal = observations[^1];
        // One observation must be a measurement; two must be measurement then realization, which
        // the phase sort already guarantees when the phases are distinct.
        var phasesAreExact = observations.Count == 1
            ? terminal.Phase == SchematicPlanOccurrencePhase.Measurement
            : observations[0].Phase == SchematicPlanOccurrencePhase.Measurement &&
              terminal.Phase == SchematicPlanOccurrencePhase.Realization;
        // With a single observation there is no prior evidence to match, so this is true; with
        // two, the measurement must have resolved the forced ID cleanly under the same domain
        // identity as the rejecting realization.
        var priorMeasurementMatches = observations.Count == 1 ||
            (observations[0].ResolvedCandidateId is not null &&
             observations[0].Rejection is null &&
             forcedCandidateId.Equals(observations[0].ResolvedCandidateId, StringComparison.Ordinal) &&
             observations[0].Domain.StableIdentity.Equals(terminal.Domain.StableIdentity, StringComparison.Ordinal));

        // The terminal domain must still offer the forced ID, so the candidate existed and was
        // rejected for geometry rather than being unavailable.
        if (!phasesAreExact ||
            !priorMeasurementMatches ||
            terminal.ResolvedCandidateId is not null ||
            terminal.Rejection != SchematicPlanOccurrenceDisposition.LocalGeometryRejected ||
            !terminal.Domain.CandidateIds.Contains(forcedCandidateId, StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "LocalGeometryRejected requires the available forced ID, stable prior evidence, and one unresolved rejecting phase.");
        }
    }
}

/// <summary>
/// Result of one complete choice-vector attempt. Failure does not expose an
/// executable plan and carries the rejected occurrence and phase.
/// </summary>
public sealed class SchematicPlanBuildResult
{
    /// <summary>
    /// Creates a result, reordering occurrence entries by instance and
    /// occurrence ID. The vector order is unchanged.
    /// </summary>
    internal SchematicPlanBuildResult(
        SchematicLayoutPlan? plan,
        SchematicPlanChoiceVector requestedChoices,
        SchematicPlanChoiceVector? appliedChoices,
        IEnumerable<SchematicPlanOccurrenceCensusEntry> occurrenceCensus,
        SchematicPlanBuildBinding? buildBinding = null)
    {
        ArgumentNullException.ThrowIfNull(requestedChoices);
        ArgumentNullException.ThrowIfNull(occurrenceCensus);

        // Plan and applied vector travel together: both present marks success, both absent marks
        // failure, and a mixed pair is refused before the census is read.
        if ((plan is null) != (appliedChoices is null))
        {
            throw new ArgumentException(
                "Plan and applied choices must either both be present or both be absent.");
        }

        var census = new List<SchematicPlanOccurrenceCensusEntry>();
        var occurrenceSet = new HashSet<BlockVariantOccurrence>();
        foreach (var entry in occurrenceCensus)
        {
            if (entry is null)
            {
                throw new ArgumentException("Occurrence census entries cannot contain null.", nameof(occurrenceCensus));
            }

            // Duplicates are found through BlockVariantOccurrence equality, so two entries for the
            // same instance and occurrence cannot both appear.
            if (!occurrenceSet.Add(entry.Occurrence))
            {
                throw new ArgumentException(
                    $"Duplicate occurrence census entry '{entry.Occurrence.BlockInstanceId}/{entry.Occurrence.OccurrenceId}'.",
                    nameof(occurrenceCensus));
            }

            census.Add(entry);
        }

        // Sorting before every later check means the derived applied vector and the stored census
        // share one ordinal order whatever order the caller supplied.
        census.Sort(CompareEntries);

        // This runs for both outcomes, so even a failed result must account for every requested
        // choice.
        ValidateRequestedChoices(requestedChoices, census);
        var hasRejectedOccurrence = census
            .Any(entry => entry.Disposition != SchematicPlanOccurrenceDisposition.Realized);

        if (plan is not null)
        {
            if (hasRejectedOccurrence)
            {
                throw new ArgumentException("A successful result cannot contain a rejected occurrence.");
            }

            // AppliedVector is built from the sorted census, so the caller's applied vector is
            // compared against that order by Equals.
            var derived = AppliedVector(census);
            if (!appliedChoices!.Equals(derived))
            {
                throw new ArgumentException(
                    "Applied choices must exactly match the realization-derived occurrence census.",
                    nameof(appliedChoices));
            }
        }
        else
        {
            // A failure must name at least one occurrence that was not realized.
            if (!hasRejectedOccurrence)
            {
                throw new ArgumentException("A failed result must contain at least one typed rejected occurrence.");
            }

            // Example: a census whose only non-realized entry is OccurrenceNotRealized after one
            // completed measurement fails here, because that entry records a side effect of
            // another rejection rather than its cause.
            if (!HasRootFailure(census))
            {
                throw new ArgumentException(
                    "A failed result requires a terminal rejection or an entirely unseen requested occurrence.");
            }
        }

        Plan = plan;
        RequestedChoices = requestedChoices;
        AppliedChoices = appliedChoices;
        OccurrenceCensus = Array.AsReadOnly(census.ToArray());
        BuildBinding = buildBinding;
    }

    /// <summary>Executable frozen plan on success; otherwise null.</summary>
    public SchematicLayoutPlan? Plan { get; }

    /// <summary>The exact request.</summary>
    public SchematicPlanChoiceVector RequestedChoices { get; }

    /// <summary>
    /// The choice vector derived from the realized occurrence census, in
    /// census order. Null on rejection.
    /// </summary>
    public SchematicPlanChoiceVector? AppliedChoices { get; }

    /// <summary>One entry per occurrence, sorted by instance and occurrence.</summary>
    public IReadOnlyList<SchematicPlanOccurrenceCensusEntry> OccurrenceCensus { get; }

    /// <summary>Typed token/library input admission.</summary>
    public SchematicPlanBuildBinding? BuildBinding { get; }

    /// <summary>True when every requested occurrence was realized.</summary>
    public bool Succeeded => Plan is not null;

    /// <summary>Returns the plan or a typed exception naming the rejections.</summary>
    public SchematicLayoutPlan RequirePlan()
    {
        if (Plan is not null) return Plan;
        // Lists every non-realized entry in census order as instance/occurrence:disposition, for
        // example "U1/2:CandidateUnavailable".
        var rejected = string.Join(", ", OccurrenceCensus
            .Where(entry => entry.Disposition != SchematicPlanOccurrenceDisposition.Realized)
            .Select(entry => entry.Occurrence.BlockInstanceId + "/" + entry.Occurrence.OccurrenceId +
                ":" + entry.Disposition));
        throw new InvalidOperationException("The schematic plan attempt did not succeed (" + rejected + ").");
    }

    /// <summary>
    /// Requires each requested occurrence to be present and its forced ID to
    /// match the created entry exactly. No substitute occurrence or candidate
    /// can be matched by an equivalent ID.
    /// </summary>
    private static void ValidateRequestedChoices(
        SchematicPlanChoiceVector requestedChoices,
        List<SchematicPlanOccurrenceCensusEntry> census)
    {
        // Each requested choice needs a census entry whose forced ID equals the requested
        // candidate exactly; an unforced entry never matches, because comparing a string with a
        // null forced ID is false.
        foreach (var choice in requestedChoices.Choices)
        {
            // Matches by the == operator on BlockVariantOccurrence; duplicate occurrences were
            // already rejected, so at most one entry is expected.
            var entry = census.SingleOrDefault(candidate => candidate.Occurrence == choice.Occurrence);
            if (entry is null || !choice.CandidateId.Equals(entry.ForcedCandidateId, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"Requested choice '{choice.Occurrence.BlockInstanceId}/{choice.Occurrence.OccurrenceId}' " +
                    "is missing or mismatched in the occurrence census.",
                    nameof(census));
            }
        }

        // The reverse direction: no entry may claim a forced ID the request does not hold, while
        // unforced entries for unrequested occurrences are allowed.
        foreach (var entry in census.Where(entry => entry.ForcedCandidateId is not null))
        {
            if (!requestedChoices.TryGetCandidateId(entry.Occurrence, out var candidateId) ||
                !candidateId.Equals(entry.ForcedCandidateId, StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    $"Occurrence '{entry.Occurrence.BlockInstanceId}/{entry.Occurrence.OccurrenceId}' " +
                    "claims a forced candidate absent from the request vector.",
                    nameof(census));
            }
        }
    }

    /// <summary>
    /// Only called once every entry is Realized, and a realized entry always carries an applied ID,
    /// so the null-forgiving operator does not let a null through.
    /// </summary>
    private static SchematicPlanChoiceVector AppliedVector(List<SchematicPlanOccurrenceCensusEntry> census) =>
        new(census.Select(entry => new BlockVariantChoice(entry.Occurrence, entry.AppliedCandidateId!)));

    /// <summary>
    /// A root failure is any terminal rejection, or a forced occurrence that was never observed;
    /// the `or` patterns bind tighter than `||`, so the parenthesized clause is a separate
    /// alternative.
    /// </summary>
    private static bool HasRootFailure(List<SchematicPlanOccurrenceCensusEntry> census) =>
        census.Any(entry =>
            entry.Disposition is SchematicPlanOccurrenceDisposition.CandidateUnavailable or
                SchematicPlanOccurrenceDisposition.CandidateDomainChanged or
                SchematicPlanOccurrenceDisposition.LocalGeometryRejected ||
            (entry.Disposition == SchematicPlanOccurrenceDisposition.OccurrenceNotRealized &&
             entry.ForcedCandidateId is not null && entry.Observations.Count == 0));

    /// <summary>
    /// Orders by BlockInstanceId, then OccurrenceId, both ordinal, so the order does not vary with
    /// culture.
    /// </summary>
    private static int CompareEntries(
        SchematicPlanOccurrenceCensusEntry left,
        SchematicPlanOccurrenceCensusEntry right)
    {
        // Ordinal comparison is by character code, not number: occurrence "10" sorts before "2"
        // within instance "U1", and instance "B" sorts before "a".
        var instanceOrder = string.Compare(
            left.Occurrence.BlockInstanceId,
            right.Occurrence.BlockInstanceId,
            StringComparison.Ordinal);
        return instanceOrder == 0
            ? string.Compare(
                left.Occurrence.OccurrenceId,
                right.Occurrence.OccurrenceId,
                StringComparison.Ordinal)
            : instanceOrder;
    }
}
