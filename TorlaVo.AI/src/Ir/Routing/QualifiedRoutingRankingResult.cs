/*
 * Holds the outcome of candidate ranking as either a completed batch with no issues or an
 * indeterminate result with at least one issue, never both and never neither. The two factories
 * are the only way to build one. The private constructor turns the issues into a sorted,
 * de-duplicated immutable array and derives Outcome from whether a batch is present.
 */
using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// Ranking union whose successful state cannot be constructed without an ordered batch.
/// </summary>
internal sealed class QualifiedRoutingRankingResult
{
    private QualifiedRoutingRankingResult(
        QualifiedRoutingCandidateRankingBatch? batch,
        IEnumerable<QualifiedRoutingRankingIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);
        // Taking one snapshot means a lazy sequence is enumerated only once, and the null check
        // runs on the same items that are stored.
        QualifiedRoutingRankingIssue[] issueSnapshot = issues.ToArray();
        if (issueSnapshot.Any(static value => value is null))
        {
            throw new ArgumentException("Global ranking issues cannot contain null values.", nameof(issues));
        }

        // Sorting by code, then subject, then diagnostic gives the same order for equal sets of
        // issues, whatever order they arrived in.
        Issues = issueSnapshot.Distinct()
            .OrderBy(static value => value.Code)
            .ThenBy(static value => value.Subject, StringComparer.Ordinal)
            .ThenBy(static value => value.Diagnostic, StringComparer.Ordinal)
            .ToImmutableArray();

        // This runs after de-duplication, so Indeterminate with an empty sequence throws here,
        // while Completed passes an empty array.
        if ((batch is null) == Issues.IsEmpty)
        {
            throw new ArgumentException("Ranking requires exactly one completed batch or one-or-more issues.");
        }

        Batch = batch;
        Outcome = batch is null
            ? QualifiedRoutingRankingOutcome.Indeterminate
            : QualifiedRoutingRankingOutcome.Completed;
    }

    internal QualifiedRoutingRankingOutcome Outcome { get; }
    internal QualifiedRoutingCandidateRankingBatch? Batch { get; }
    internal ImmutableArray<QualifiedRoutingRankingIssue> Issues { get; }

    internal QualifiedRoutingCandidateRankingBatch RequireBatch()
    {
        return Batch ?? throw new InvalidOperationException(
            $"Qualified-routing ranking did not complete: {string.Join(';', Issues.Select(static value => value.Code))}");
    }

    internal static QualifiedRoutingRankingResult Completed(QualifiedRoutingCandidateRankingBatch batch)
        => new(batch ?? throw new ArgumentNullException(nameof(batch)), Array.Empty<QualifiedRoutingRankingIssue>());

    internal static QualifiedRoutingRankingResult Indeterminate(
        IEnumerable<QualifiedRoutingRankingIssue> issues)
        => new(null, issues);
}
