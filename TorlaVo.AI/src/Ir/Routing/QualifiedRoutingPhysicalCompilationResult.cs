/*
 * Holds the result of one physical routing compilation: either a compiled closure or a non-empty,
 * sorted list of issues, never both. Results are built only through Complete or Rejected. The
 * private constructor normalises the issues, enforces the either/or rule and derives Outcome, and
 * RequireClosure turns a rejected result into an exception.
 */
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Geometry;
using TorlaVo.Core.Design.Placement;
using TorlaVo.Core.Design.Physical;
using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Routing;

internal sealed class QualifiedRoutingPhysicalCompilationResult
{
    private QualifiedRoutingPhysicalCompilationResult(
        QualifiedRoutingPhysicalClosure? closure,
        IEnumerable<QualifiedRoutingCompilationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);
        // Duplicates are dropped using the issue type's equality. The rest are sorted by code,
        // disposition, subject and diagnostic, with the two strings compared ordinally, so the
        // same issues always come out in the same order.
        Issues = issues.Distinct()
            .OrderBy(static value => value.Code)
            .ThenBy(static value => value.Disposition)
            .ThenBy(static value => value.Subject, StringComparer.Ordinal)
            .ThenBy(static value => value.Diagnostic, StringComparer.Ordinal)
            .ToImmutableArray();
        // Valid only when the closure is present with no issues, or absent with at least one; for
        // example, Rejected with an empty list throws here.
        if ((closure is null) == Issues.IsEmpty)
        {
            throw new ArgumentException(
                "Physical compilation requires exactly one closure or one-or-more issues.");
        }

        Closure = closure;
        // With no closure, any Indeterminate issue makes the whole outcome Indeterminate, even
        // alongside other issues; otherwise the outcome is Unsatisfiable.
        Outcome = closure is null
            ? Issues.Any(static value => value.Disposition ==
                QualifiedRoutingCompilationIssueDisposition.Indeterminate)
                ? QualifiedRoutingCompilationOutcome.Indeterminate
                : QualifiedRoutingCompilationOutcome.Unsatisfiable
            : QualifiedRoutingCompilationOutcome.Compiled;
    }

    internal QualifiedRoutingCompilationOutcome Outcome { get; }
    internal QualifiedRoutingPhysicalClosure? Closure { get; }
    internal ImmutableArray<QualifiedRoutingCompilationIssue> Issues { get; }

    internal bool IsComplete => Closure is not null;

    /// <summary>
    /// The message carries the outcome and the issue codes, joined by semicolons in their sorted
    /// order.
    /// </summary>
    internal QualifiedRoutingPhysicalClosure RequireClosure()
        => Closure ?? throw new InvalidOperationException(
            $"Physical routing compilation did not close ({Outcome}): " +
            string.Join(';', Issues.Select(static value => value.Code)));

    internal static QualifiedRoutingPhysicalCompilationResult Complete(
        QualifiedRoutingPhysicalClosure closure)
        => new(closure ?? throw new ArgumentNullException(nameof(closure)), []);

    internal static QualifiedRoutingPhysicalCompilationResult Rejected(
        IEnumerable<QualifiedRoutingCompilationIssue> issues)
        => new(closure: null, issues);
}
