/*
 * Defines the ranking stage of a qualified routing search and the receipt that seals the whole
 * search. The ranking batch's Create sorts hard-pass candidates by their rank metrics and then by
 * ordinal id, and numbers them from 1. It appends the other candidates in their given order
 * without a rank and selects the first hard pass. The receipt's Create cross-checks that problem,
 * generation, verification and ranking carry the same hashes and identities and agree on the pass
 * count and selection before copying them into one record. Both records hash themselves
 * canonically, so later stages can refer to them by hash.
 */
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// Rank profile v1 metrics of a hard-pass candidate, compared lexicographically in this order
/// (smaller is better): route length, vias, bends, layer changes, length-group skew and
/// differential-pair skew.
/// </summary>
internal sealed record QualifiedRoutingRankMetrics(
    long RouteLengthNm,
    int ViaCount,
    int BendCount,
    int LayerChangeCount,
    long LengthGroupSkewNm,
    long DifferentialPairSkewNm) : IComparable<QualifiedRoutingRankMetrics>
{
    /// <summary>
    /// Compares field by field and falls through to the next field only on a tie, so a route 1 nm
    /// shorter wins whatever its via or bend count; length 1000 with 3 vias ranks before length
    /// 1000 with 4 vias. A null other sorts first because any instance compares greater.
    /// </summary>
    public int CompareTo(QualifiedRoutingRankMetrics? other)
    {
        if (other is null) return 1;
        var order = RouteLengthNm.CompareTo(other.RouteLengthNm);
        if (order == 0) order = ViaCount.CompareTo(other.ViaCount);
        if (order == 0) order = BendCount.CompareTo(other.BendCount);
        if (order == 0) order = LayerChangeCount.CompareTo(other.LayerChangeCount);
        if (order == 0) order = LengthGroupSkewNm.CompareTo(other.LengthGroupSkewNm);
        if (order == 0) order = DifferentialPairSkewNm.CompareTo(other.DifferentialPairSkewNm);
        return order;
    }
}

/// <summary>
/// One candidate's place in the ranking: its hard disposition, the distinct issue codes of its
/// checks, its metrics (hard-pass candidates only) and its 1-based rank (hard-pass only).
/// </summary>
internal sealed record QualifiedRoutingRankedCandidate(
    string CandidateId,
    ArtifactHash CandidateContentHash,
    QualifiedRoutingHardDisposition Disposition,
    IReadOnlyList<QualifiedRoutingHardIssueCode> IssueCodes,
    QualifiedRoutingRankMetrics? Metrics)
{
    /// <summary>
    /// Set or cleared only through the with-expressions in the ranking batch's Create; init allows
    /// exactly that.
    /// </summary>
    public int? Rank { get; init; }
}

/// <summary>One reason ranking as a whole stayed Indeterminate.</summary>
internal sealed record QualifiedRoutingRankingIssue(
    QualifiedRoutingRankingIssueCode Code,
    string? Subject,
    string Diagnostic);

/// <summary>
/// The ordered candidate census after the hard gate: hard-pass candidates first by metrics, then
/// candidate id; all others after them in generation order. Ranked selects the first hard-pass
/// candidate; NoHardPass selects none.
/// </summary>
internal sealed record QualifiedRoutingCandidateRankingBatch(
    ArtifactHash ProblemHash,
    ArtifactHash SourcePcbHash,
    ArtifactHash GenerationCandidateSetHash,
    ArtifactHash VerificationHash,
    string RankerId,
    string RankerVersion,
    string ProfileId,
    string ProfileVersion,
    IReadOnlyList<QualifiedRoutingRankedCandidate> Candidates,
    QualifiedRoutingRankingCompletion Completion,
    string? SelectedCandidateId)
{
    /// <summary>
    /// The search receipt stores this canonical hash of the whole ranking record as its
    /// RankingHash.
    /// </summary>
    internal ArtifactHash ComputeHash() => CanonicalDesignJson.ComputeHash(this);

    internal static QualifiedRoutingCandidateRankingBatch Create(
        QualifiedRoutingProblem problem,
        ArtifactHash sourcePcbHash,
        QualifiedRoutingGenerationBatch generation,
        QualifiedRoutingVerificationBatch verification,
        IReadOnlyList<QualifiedRoutingRankedCandidate> ranked)
    {
        ArgumentNullException.ThrowIfNull(problem);
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(verification);
        ArgumentNullException.ThrowIfNull(ranked);
        // A candidate must carry metrics exactly when it passed the hard gate, so the sort below
        // never sees null metrics and failed candidates carry none.
        if (ranked.Any(static value => (value.Disposition == QualifiedRoutingHardDisposition.Pass) != (value.Metrics is not null)))
            throw new ArgumentException("Exactly the hard-pass candidates carry rank metrics.", nameof(ranked));
        // Ties on all six metrics fall back to the ordinal candidate id, which makes the order
        // deterministic; the Select index then assigns ranks 1, 2, 3 in that sorted order.
        var passing = ranked.Where(static value => value.Disposition == QualifiedRoutingHardDisposition.Pass)
            .OrderBy(static value => value.Metrics)
            .ThenBy(static value => value.CandidateId, StringComparer.Ordinal)
            .Select(static (value, index) => value with { Rank = index + 1 })
            .ToArray();
        // Non-passing candidates keep the order of the input list and have any rank cleared, so a
        // rank supplied on input does not survive.
        var ordered = passing.Concat(ranked.Where(static value => value.Disposition != QualifiedRoutingHardDisposition.Pass)
            .Select(static value => value with { Rank = null })).ToArray();
        // Completion and selection both follow from the pass count: zero passes give NoHardPass
        // with no selection, otherwise Ranked with the rank-1 candidate selected.
        return new(
            problem.ComputeHash(),
            sourcePcbHash,
            generation.CandidateSetHash,
            verification.ComputeHash(),
            QualifiedRoutingRankingV1.RankerId,
            QualifiedRoutingRankingV1.RankerVersion,
            QualifiedRoutingRankingV1.ProfileId,
            QualifiedRoutingRankingV1.ProfileVersion,
            ordered,
            passing.Length == 0 ? QualifiedRoutingRankingCompletion.NoHardPass : QualifiedRoutingRankingCompletion.Ranked,
            passing.Length == 0 ? null : passing[0].CandidateId);
    }
}

/// <summary>
/// The sealed record of one complete search: the hashes that bind problem, source PCB,
/// generation, verification and ranking to each other, the stage identities and the outcome.
/// </summary>
internal sealed record QualifiedRoutingSearchReceipt(
    ArtifactHash ProblemHash,
    ArtifactHash SourcePcbHash,
    ArtifactHash GenerationCandidateSetHash,
    int GeneratedCandidateCount,
    ArtifactHash VerificationHash,
    ArtifactHash RankingHash,
    string RouterId,
    string RouterVersion,
    string VerifierId,
    string VerifierVersion,
    string RankerId,
    string RankerVersion,
    string RankProfileId,
    string RankProfileVersion,
    int HardPassCount,
    QualifiedRoutingRankingCompletion Completion,
    string? SelectedCandidateId,
    ArtifactHash? SelectedCandidateContentHash)
{
    /// <summary>
    /// Canonical hash of the receipt record itself.
    /// </summary>
    internal ArtifactHash ComputeHash() => CanonicalDesignJson.ComputeHash(this);

    /// <summary>
    /// Throws ArgumentException unless the four stages form one complete, mutually bound lineage.
    /// </summary>
    internal static QualifiedRoutingSearchReceipt Create(
        QualifiedRoutingProblem problem,
        QualifiedRoutingGenerationBatch generation,
        QualifiedRoutingVerificationBatch verification,
        QualifiedRoutingCandidateRankingBatch ranking)
    {
        ArgumentNullException.ThrowIfNull(problem);
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(verification);
        ArgumentNullException.ThrowIfNull(ranking);
        // The problem hash and its source board hash are the anchors that every stage must repeat.
        var problemHash = problem.ComputeHash();
        var sourceHash = problem.SourceBoardArtifact.ContentHash;
        var verificationHash = verification.ComputeHash();
        // The chain is refused unless all three stages name the same problem and source board, and
        // verification and ranking name the generation's candidate set. Ranking must also name
        // this verification, both earlier stages must be complete, and generation must have used
        // the problem's router identity. Ranking must list exactly the generated ids; the count
        // check catches duplicates that the set comparison alone would hide.
        if (generation.ProblemHash != problemHash || verification.ProblemHash != problemHash || ranking.ProblemHash != problemHash ||
            generation.SourcePcbHash != sourceHash || verification.SourcePcbHash != sourceHash || ranking.SourcePcbHash != sourceHash ||
            verification.GenerationCandidateSetHash != generation.CandidateSetHash ||
            ranking.GenerationCandidateSetHash != generation.CandidateSetHash ||
            ranking.VerificationHash != verificationHash ||
            !generation.IsComplete || !verification.IsComplete ||
            !string.Equals(generation.RouterId, problem.RouterId, StringComparison.Ordinal) ||
            !string.Equals(generation.RouterVersion, problem.RouterVersion, StringComparison.Ordinal) ||
            !ranking.Candidates.Select(static value => value.CandidateId).ToHashSet(StringComparer.Ordinal)
                .SetEquals(generation.Candidates.Select(static value => value.CandidateId)) ||
            ranking.Candidates.Count != generation.Candidates.Count)
            throw new ArgumentException("The search stages are not one complete, mutually bound lineage.");

        // The pass count comes from the ranking's own dispositions and must equal the verifier's
        // count, and completion and selection must both be empty exactly when that count is zero.
        var passCount = ranking.Candidates.Count(static value => value.Disposition == QualifiedRoutingHardDisposition.Pass);
        if (passCount != verification.PassCount ||
            (ranking.Completion == QualifiedRoutingRankingCompletion.NoHardPass) != (passCount == 0) ||
            (ranking.SelectedCandidateId is null) != (passCount == 0))
            throw new ArgumentException("The ranking outcome disagrees with the hard-pass census.");
        // Single throws if the selected id is not listed, and the selected candidate must be the
        // hard pass ranked 1.
        var selected = ranking.SelectedCandidateId is null
            ? null
            : ranking.Candidates.Single(value => string.Equals(value.CandidateId, ranking.SelectedCandidateId, StringComparison.Ordinal));
        if (selected is not null && (selected.Disposition != QualifiedRoutingHardDisposition.Pass || selected.Rank != 1))
            throw new ArgumentException("The selected candidate is not the first-ranked hard pass.");

        // The router identity comes from the generation, which was checked against the problem
        // above; the selected content hash lets the receipt name the chosen copper exactly.
        return new(
            problemHash,
            sourceHash,
            generation.CandidateSetHash,
            generation.CandidateCount,
            verificationHash,
            ranking.ComputeHash(),
            generation.RouterId,
            generation.RouterVersion,
            verification.VerifierId,
            verification.VerifierVersion,
            ranking.RankerId,
            ranking.RankerVersion,
            ranking.ProfileId,
            ranking.ProfileVersion,
            passCount,
            ranking.Completion,
            selected?.CandidateId,
            selected?.CandidateContentHash);
    }
}
