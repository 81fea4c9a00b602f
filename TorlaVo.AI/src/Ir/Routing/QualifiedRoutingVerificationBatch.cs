/*
 * Records the hard verification of a routing generation batch as immutable, validated records.
 * Measurements and issues feed per-check results, check results roll up into one verdict per
 * candidate, and those verdicts form a batch bound to the problem hash, source PCB hash,
 * generation candidate-set hash and verifier identity. Each constructor or Create factory rejects
 * inconsistent input at once, so an object that exists already keeps its rules. Order is enforced
 * twice: check results must follow the mandatory check order, and candidate verdicts must follow
 * the generation census order. The batch tallies are computed in Create and rechecked by
 * IsComplete.
 */
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// One number or token recorded with a hard verdict: exactly one of an exact integer, a text or a
/// hash, under a measurement code and an optional subject (e.g. a segment ordinal).
/// </summary>
internal sealed record QualifiedRoutingHardMeasurement
{
    public QualifiedRoutingHardMeasurement(
        QualifiedRoutingHardMeasurementCode code,
        string? subject,
        long? exactInteger,
        string? text,
        ArtifactHash? hash)
    {
        if (!Enum.IsDefined(code)) throw new ArgumentOutOfRangeException(nameof(code));
        // Counts the values that are set. An integer plus a text gives 2 and is rejected, and
        // nothing set gives 0 and is also rejected.
        if ((exactInteger is null ? 0 : 1) + (text is null ? 0 : 1) + (hash is null ? 0 : 1) != 1)
            throw new ArgumentException("A hard measurement holds exactly one value.");
        Code = code;
        // Subject and text go through RequireText only when they are supplied, so null stays
        // allowed while a given string must meet that guard.
        Subject = subject is null ? null : QualifiedRoutingContractGuards.RequireText(subject, nameof(subject));
        ExactInteger = exactInteger;
        TextValue = text is null ? null : QualifiedRoutingContractGuards.RequireText(text, nameof(text));
        HashValue = hash;
    }

    public QualifiedRoutingHardMeasurementCode Code { get; }
    public string? Subject { get; }
    public long? ExactInteger { get; }
    public string? TextValue { get; }
    public ArtifactHash? HashValue { get; }

    internal static QualifiedRoutingHardMeasurement Integer(QualifiedRoutingHardMeasurementCode code, long value, string? subject = null) =>
        new(code, subject, value, null, null);

    internal static QualifiedRoutingHardMeasurement Text(QualifiedRoutingHardMeasurementCode code, string value, string? subject = null) =>
        new(code, subject, null, value ?? throw new ArgumentNullException(nameof(value)), null);

    internal static QualifiedRoutingHardMeasurement Hash(QualifiedRoutingHardMeasurementCode code, ArtifactHash value, string? subject = null) =>
        value.IsKnown ? new(code, subject, null, null, value) : throw new ArgumentException("A hash measurement needs a known hash.", nameof(value));
}

/// <summary>Why one hard check failed or could not be decided.</summary>
internal sealed record QualifiedRoutingHardCheckIssue(
    QualifiedRoutingHardIssueCode Code,
    string? Subject,
    string Diagnostic);

/// <summary>
/// One mandatory hard-check row. A Pass carries no issue and every measurement
/// <see cref="QualifiedRoutingHardVerificationV1.RequiredPassMeasurementCodes"/> names for the
/// check; a Fail or Indeterminate carries at least one issue.
/// </summary>
internal sealed record QualifiedRoutingHardCheckResult
{
    public QualifiedRoutingHardCheckResult(
        int ordinal,
        string checkId,
        string checkVersion,
        QualifiedRoutingHardDisposition disposition,
        IReadOnlyList<QualifiedRoutingHardMeasurement> measurements,
        IReadOnlyList<QualifiedRoutingHardCheckIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(measurements);
        ArgumentNullException.ThrowIfNull(issues);
        // The id must map to exactly this ordinal. The extra ordinal < 0 test rejects a negative
        // ordinal even when the lookup returns that same negative value.
        if (QualifiedRoutingHardVerificationV1.MandatoryCheckOrdinal(checkId) != ordinal || ordinal < 0)
            throw new ArgumentException("The check id is not the mandatory check at this ordinal.", nameof(checkId));
        if (!string.Equals(checkVersion, QualifiedRoutingHardVerificationV1.CheckVersion, StringComparison.Ordinal))
            throw new ArgumentException("Unsupported hard-check version.", nameof(checkVersion));
        if (!Enum.IsDefined(disposition)) throw new ArgumentOutOfRangeException(nameof(disposition));
        if (disposition == QualifiedRoutingHardDisposition.Pass)
        {
            // Duplicate codes collapse into one entry, so the Pass test below asks only whether
            // each required code appears at least once.
            var present = measurements.Select(static value => value.Code).ToHashSet();
            // A Pass needs zero issues and every required code. Measurements beyond the required
            // set are allowed and kept.
            if (issues.Count != 0 ||
                QualifiedRoutingHardVerificationV1.RequiredPassMeasurementCodes(checkId).Any(code => !present.Contains(code)))
                throw new ArgumentException("A passing hard check carries no issue and every required measurement.", nameof(measurements));
        }
        else if (issues.Count == 0)
        {
            // Fail and Indeterminate need at least one issue but may carry no measurements at all.
            throw new ArgumentException("A failed or undecided hard check explains itself.", nameof(issues));
        }
        Ordinal = ordinal;
        CheckId = checkId;
        CheckVersion = checkVersion;
        Disposition = disposition;
        // ToArray snapshots the caller's lists, so mutating them afterwards does not alter this
        // result.
        Measurements = measurements.ToArray();
        Issues = issues.ToArray();
    }

    public int Ordinal { get; }
    public string CheckId { get; }
    public string CheckVersion { get; }
    public QualifiedRoutingHardDisposition Disposition { get; }
    public IReadOnlyList<QualifiedRoutingHardMeasurement> Measurements { get; }
    public IReadOnlyList<QualifiedRoutingHardCheckIssue> Issues { get; }
}

/// <summary>
/// The hard verdict for one generated candidate: every mandatory check in order, the private
/// materialized board hash and track UUIDs, and the aggregate disposition (Fail if any check
/// failed, else Indeterminate if any was undecided, else Pass).
/// </summary>
internal sealed record QualifiedRoutingCandidateVerification(
    string CandidateId,
    ArtifactHash CandidateContentHash,
    ArtifactHash? MaterializedBoardHash,
    IReadOnlyList<Guid> MaterializedTrackIds,
    IReadOnlyList<QualifiedRoutingHardCheckResult> Checks,
    QualifiedRoutingHardDisposition Disposition)
{
    internal static QualifiedRoutingCandidateVerification Create(
        string candidateId,
        ArtifactHash candidateContentHash,
        ArtifactHash? materializedBoardHash,
        IReadOnlyList<Guid> materializedTrackIds,
        IReadOnlyList<QualifiedRoutingHardCheckResult> checks)
    {
        QualifiedRoutingContractGuards.RequireText(candidateId, nameof(candidateId));
        ArgumentNullException.ThrowIfNull(materializedTrackIds);
        ArgumentNullException.ThrowIfNull(checks);
        // The ids must equal MandatoryCheckIds in count, order and ordinal spelling. A missing,
        // extra, repeated or swapped check fails here, while each row's own ordinal was already
        // checked by its constructor.
        if (!checks.Select(static value => value.CheckId).SequenceEqual(QualifiedRoutingHardVerificationV1.MandatoryCheckIds, StringComparer.Ordinal))
            throw new ArgumentException("A candidate verification lists every mandatory check once, in order.", nameof(checks));
        // Fail outranks Indeterminate, which outranks Pass. Checks Pass, Indeterminate, Fail give
        // Fail; Pass, Indeterminate give Indeterminate; all Pass give Pass.
        var disposition = checks.Any(static value => value.Disposition == QualifiedRoutingHardDisposition.Fail)
            ? QualifiedRoutingHardDisposition.Fail
            : checks.Any(static value => value.Disposition == QualifiedRoutingHardDisposition.Indeterminate)
                ? QualifiedRoutingHardDisposition.Indeterminate
                : QualifiedRoutingHardDisposition.Pass;
        // The disposition is derived here rather than taken from the caller, so this factory
        // cannot store a verdict that disagrees with its checks.
        return new(candidateId, candidateContentHash, materializedBoardHash, materializedTrackIds.ToArray(), checks.ToArray(), disposition);
    }
}

/// <summary>One reason verification as a whole stayed Indeterminate.</summary>
internal sealed record QualifiedRoutingVerificationIssue(
    QualifiedRoutingVerificationIssueCode Code,
    string? Subject,
    string Diagnostic);

/// <summary>
/// The hard verdicts for the complete generated census, in generation order, bound to the problem,
/// the exact source PCB, the generation candidate set and the verifier identity.
/// </summary>
internal sealed record QualifiedRoutingVerificationBatch(
    ArtifactHash ProblemHash,
    ArtifactHash SourcePcbHash,
    ArtifactHash GenerationCandidateSetHash,
    string VerifierId,
    string VerifierVersion,
    IReadOnlyList<QualifiedRoutingCandidateVerification> Candidates,
    int CandidateCount,
    int PassCount,
    int FailCount,
    int IndeterminateCount)
{
    /// <summary>
    /// Kept out of JSON so it does not enter ComputeHash. It re-derives every invariant from the
    /// stored data: all three hashes known, the count matching the list, candidate ids unique by
    /// ordinal comparison, and each of the three tallies matching a recount.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete =>
        ProblemHash.IsKnown && SourcePcbHash.IsKnown && GenerationCandidateSetHash.IsKnown &&
        CandidateCount == Candidates.Count &&
        Candidates.Select(static value => value.CandidateId).Distinct(StringComparer.Ordinal).Count() == Candidates.Count &&
        PassCount == Candidates.Count(static value => value.Disposition == QualifiedRoutingHardDisposition.Pass) &&
        FailCount == Candidates.Count(static value => value.Disposition == QualifiedRoutingHardDisposition.Fail) &&
        IndeterminateCount == Candidates.Count(static value => value.Disposition == QualifiedRoutingHardDisposition.Indeterminate);

    /// <summary>
    /// Hashes the canonical JSON of the whole record, so the verdicts, counts and bound hashes all
    /// feed the result.
    /// </summary>
    internal ArtifactHash ComputeHash() => CanonicalDesignJson.ComputeHash(this);

    internal static QualifiedRoutingVerificationBatch Create(
        QualifiedRoutingProblem problem,
        ArtifactHash sourcePcbHash,
        QualifiedRoutingGenerationBatch generation,
        string verifierId,
        string verifierVersion,
        IReadOnlyList<QualifiedRoutingCandidateVerification> candidates)
    {
        ArgumentNullException.ThrowIfNull(problem);
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(candidates);
        // The verdicts must follow the generated census exactly: same ids, hashes and order.
        if (!candidates.Select(static value => (value.CandidateId, value.CandidateContentHash))
                .SequenceEqual(generation.Candidates.Select(static value => (value.CandidateId, value.CandidateContentHash))))
            throw new ArgumentException("Verification must cover the exact generated candidate census.", nameof(candidates));
        // A single snapshot feeds both the stored list and all four counts, so they cannot drift
        // apart even if the caller's list changes later.
        var frozen = candidates.ToArray();
        return new(
            problem.ComputeHash(),
            sourcePcbHash,
            generation.CandidateSetHash,
            QualifiedRoutingContractGuards.RequireText(verifierId, nameof(verifierId)),
            QualifiedRoutingContractGuards.RequireText(verifierVersion, nameof(verifierVersion)),
            frozen,
            frozen.Length,
            frozen.Count(static value => value.Disposition == QualifiedRoutingHardDisposition.Pass),
            frozen.Count(static value => value.Disposition == QualifiedRoutingHardDisposition.Fail),
            frozen.Count(static value => value.Disposition == QualifiedRoutingHardDisposition.Indeterminate));
    }
}
