/*
 * Holds the result of detached candidate generation as either one completed batch or a
 * deduplicated, sorted set of issues, never both. The private constructor is reached only through
 * the two factories, and it derives Outcome from whether a batch is present. Consumers call
 * RequireBatch to get the batch, or fail with the issue codes.
 */
using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// Complete-only detached-planning result. <see cref="QualifiedRoutingGenerationOutcome.Indeterminate"/> never carries stale,
/// missing, or partial candidate facts. Callers must consume facts and size from the completed <see cref="Batch"/> only.
/// </summary>
internal sealed class QualifiedRoutingGenerationResult
{
    private QualifiedRoutingGenerationResult(QualifiedRoutingGenerationBatch? batch, IEnumerable<QualifiedRoutingGenerationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);
        // Duplicates are removed by the issue type's own equality, then sorted by Code and
        // ordinally by Subject and Diagnostic, so the same issues always come out in the same
        // order.
        Issues = issues.Distinct().OrderBy(value => value.Code).ThenBy(value => value.Subject, StringComparer.Ordinal).ThenBy(value => value.Diagnostic, StringComparer.Ordinal).ToImmutableArray();
        // Throws when a batch and issues arrive together, or when neither does, such as
        // Indeterminate called with an empty sequence.
        if (batch is null == Issues.IsEmpty) throw new ArgumentException("Generation requires exactly one completed batch or one-or-more issues.");
        Batch = batch; Outcome = batch is null ? QualifiedRoutingGenerationOutcome.Indeterminate : QualifiedRoutingGenerationOutcome.Completed;
    }

    internal QualifiedRoutingGenerationOutcome Outcome { get; }
    internal QualifiedRoutingGenerationBatch? Batch { get; }
    internal ImmutableArray<QualifiedRoutingGenerationIssue> Issues { get; }
    /// <summary>
    /// The exception message joins only the issue codes, separated by ';'.
    /// </summary>
    internal QualifiedRoutingGenerationBatch RequireBatch() => Batch ?? throw new InvalidOperationException("Detached candidate generation did not complete: " + string.Join(';', Issues.Select(value => value.Code)));
    /// <summary>
    /// A null batch throws here, before the constructor's exactly-one check runs.
    /// </summary>
    internal static QualifiedRoutingGenerationResult Completed(QualifiedRoutingGenerationBatch batch) => new(batch ?? throw new ArgumentNullException(nameof(batch)), Array.Empty<QualifiedRoutingGenerationIssue>());
    internal static QualifiedRoutingGenerationResult Indeterminate(IEnumerable<QualifiedRoutingGenerationIssue> issues) => new(null, issues);
}
