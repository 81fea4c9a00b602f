/*
 * Holds the outcome of qualified-routing hard verification: either a completed batch or a nonempty
 * set of issues, never both and never neither. Results are built only through Completed or
 * Indeterminate. Both go through the private constructor, which checks and normalizes the issues.
 * RequireBatch then returns the batch or throws with the issue codes joined by semicolons.
 */
namespace TorlaVo.AI.Ir.Routing;

using System.Collections.Immutable;

/// <summary>
/// Outcome of qualified-routing hard verification: either a completed batch or one-or-more
/// issues explaining why verification stayed indeterminate.
/// </summary>
internal sealed class QualifiedRoutingVerificationResult
{
    private QualifiedRoutingVerificationResult(
        QualifiedRoutingVerificationBatch? batch,
        IEnumerable<QualifiedRoutingVerificationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);
        var issueArray = issues.ToArray();
        // Rejects null entries before sorting, because the ordering keys would otherwise
        // dereference them.
        if (issueArray.Any(value => value is null)) {
            throw new ArgumentException("Global verification issues cannot contain null values.", nameof(issues));
        }

        // Drops duplicates under the issue type's default equality and sorts by code, then by
        // ordinal subject and diagnostic. This makes the stored order independent of the input
        // order.
        Issues = issueArray
            .Distinct()
            .OrderBy(value => value.Code)
            .ThenBy(value => value.Subject, StringComparer.Ordinal)
            .ThenBy(value => value.Diagnostic, StringComparer.Ordinal)
            .ToImmutableArray();
        // Fails when the batch and issues are both present or both absent.
        if ((batch is null) == Issues.IsEmpty) {
            throw new ArgumentException("Verification requires exactly one completed batch or one-or-more issues.");
        }

        Batch = batch;
        Outcome = batch is null
            ? QualifiedRoutingVerificationOutcome.Indeterminate
            : QualifiedRoutingVerificationOutcome.Completed;
    }

    internal QualifiedRoutingVerificationOutcome Outcome { get; }
    internal QualifiedRoutingVerificationBatch? Batch { get; }
    internal ImmutableArray<QualifiedRoutingVerificationIssue> Issues { get; }

    internal QualifiedRoutingVerificationBatch RequireBatch()
        => Batch is QualifiedRoutingVerificationBatch batch
            ? batch
            : throw new InvalidOperationException(
                "Qualified-routing hard verification did not complete: "
                + string.Join(';', Issues.Select(value => value.Code)));

    /// <summary>
    /// Supplies an empty issue list, which is what the constructor's exclusivity check requires
    /// alongside a batch.
    /// </summary>
    internal static QualifiedRoutingVerificationResult Completed(
        QualifiedRoutingVerificationBatch batch)
        => new(batch ?? throw new ArgumentNullException(nameof(batch)), []);

    internal static QualifiedRoutingVerificationResult Indeterminate(
        IEnumerable<QualifiedRoutingVerificationIssue> issues)
        => new(null, issues);
}
