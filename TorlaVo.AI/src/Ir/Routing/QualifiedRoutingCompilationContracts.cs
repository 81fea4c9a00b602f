/*
 * Defines the immutable contracts around the qualified routing compiler: a named piece of input
 * content holding its own copy of the bytes, the full compiler input, and the compilation result.
 * The input bundles the current design revision root, the expected revision hash, predecessor
 * history, the requested routing intent, input bindings and contents, and router and policy
 * identities. Constructors check their arguments up front and copy each list into an immutable
 * array. A result is built only through Compiled or Rejected, and callers read Outcome or call
 * RequireProblem.
 */
using System.Collections.Immutable;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Routing;

internal sealed class QualifiedRoutingInputContent
{
    private readonly byte[] _exactBytes;

    internal QualifiedRoutingInputContent(string inputId, ReadOnlyMemory<byte> exactBytes)
    {
        InputId = QualifiedRoutingContractGuards.RequireText(inputId, nameof(inputId));
        // ToArray allocates a new array, so later writes to the caller's buffer do not change the
        // stored content.
        _exactBytes = exactBytes.ToArray();
    }

    internal string InputId { get; }

    internal ReadOnlyMemory<byte> ExactBytes => _exactBytes;
}

internal sealed class QualifiedRoutingCompilerInput
{
    /// <summary>
    /// A null root or a null collection throws ArgumentNullException, and a null element in any of
    /// the three lists throws ArgumentException before anything is copied.
    /// </summary>
    internal QualifiedRoutingCompilerInput(
        DesignRevisionRoot currentRoot,
        DesignRevisionHash expectedCurrentRevisionHash,
        IReadOnlyList<DesignRevisionRoot> predecessorHistory,
        DesignRoutingIntentId requestedRoutingIntentId,
        IReadOnlyList<QualifiedRoutingInputBinding> inputs,
        IReadOnlyList<QualifiedRoutingInputContent> inputContents,
        string routerId,
        string routerVersion,
        string policyId,
        string policyVersion)
    {
        CurrentRoot = currentRoot ?? throw new ArgumentNullException(nameof(currentRoot));
        ExpectedCurrentRevisionHash = expectedCurrentRevisionHash;
        ArgumentNullException.ThrowIfNull(predecessorHistory);
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(inputContents);
        if (predecessorHistory.Any(value => value is null) ||
            inputs.Any(value => value is null) ||
            inputContents.Any(value => value is null))
        {
            throw new ArgumentException("Routing compiler collections cannot contain null values.");
        }

        // Each list is snapshotted, so later changes to the caller's lists are not seen here.
        PredecessorHistory = predecessorHistory.ToImmutableArray();
        RequestedRoutingIntentId = requestedRoutingIntentId;
        Inputs = inputs.ToImmutableArray();
        InputContents = inputContents.ToImmutableArray();
        RouterId = QualifiedRoutingContractGuards.RequireText(routerId, nameof(routerId));
        RouterVersion = QualifiedRoutingContractGuards.RequireText(routerVersion, nameof(routerVersion));
        PolicyId = QualifiedRoutingContractGuards.RequireText(policyId, nameof(policyId));
        PolicyVersion = QualifiedRoutingContractGuards.RequireText(policyVersion, nameof(policyVersion));
    }

    internal DesignRevisionRoot CurrentRoot { get; }
    internal DesignRevisionHash ExpectedCurrentRevisionHash { get; }
    internal ImmutableArray<DesignRevisionRoot> PredecessorHistory { get; }
    internal DesignRoutingIntentId RequestedRoutingIntentId { get; }
    internal ImmutableArray<QualifiedRoutingInputBinding> Inputs { get; }
    internal ImmutableArray<QualifiedRoutingInputContent> InputContents { get; }
    internal string RouterId { get; }
    internal string RouterVersion { get; }
    internal string PolicyId { get; }
    internal string PolicyVersion { get; }
}

internal sealed class QualifiedRoutingCompilationResult
{
    /// <summary>
    /// Private, so a result can only come from the Compiled and Rejected factories below.
    /// </summary>
    private QualifiedRoutingCompilationResult(
        QualifiedRoutingProblem? problem,
        IEnumerable<QualifiedRoutingCompilationIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);
        // Duplicates are removed using the issue type's own equality, then the issues are ordered
        // by code, disposition, subject and diagnostic, with strings compared ordinally, so the
        // same issues in any input order give the same sequence.
        Issues = issues.Distinct()
            .OrderBy(value => value.Code)
            .ThenBy(value => value.Disposition)
            .ThenBy(value => value.Subject, StringComparer.Ordinal)
            .ThenBy(value => value.Diagnostic, StringComparer.Ordinal)
            .ToImmutableArray();
        // Exactly one side must be present: either a problem with no issues, or no problem with at
        // least one issue. Both or neither throws.
        if ((problem is null) == Issues.IsEmpty)
        {
            throw new ArgumentException("Compilation requires exactly one problem or one-or-more issues.");
        }
        Problem = problem;
        // For example, issues with dispositions Unsatisfiable and Indeterminate give
        // Indeterminate, while issues that are none of them Indeterminate give Unsatisfiable.
        Outcome = problem is not null
            ? QualifiedRoutingCompilationOutcome.Compiled
            : Issues.Any(value => value.Disposition == QualifiedRoutingCompilationIssueDisposition.Indeterminate)
                ? QualifiedRoutingCompilationOutcome.Indeterminate
                : QualifiedRoutingCompilationOutcome.Unsatisfiable;
    }

    internal QualifiedRoutingCompilationOutcome Outcome { get; }
    internal QualifiedRoutingProblem? Problem { get; }
    internal ImmutableArray<QualifiedRoutingCompilationIssue> Issues { get; }

    /// <summary>
    /// The exception message carries the outcome and the issue codes joined by ';', in the sorted
    /// order.
    /// </summary>
    internal QualifiedRoutingProblem RequireProblem() =>
        Problem ?? throw new InvalidOperationException(
            $"Routing compilation did not produce authority ({Outcome}): " +
            string.Join(';', Issues.Select(value => value.Code)));

    /// <summary>
    /// Passing an empty issue list satisfies the constructor's exactly-one rule.
    /// </summary>
    internal static QualifiedRoutingCompilationResult Compiled(QualifiedRoutingProblem problem) =>
        new(problem ?? throw new ArgumentNullException(nameof(problem)), []);

    /// <summary>
    /// An empty issues sequence makes the constructor throw ArgumentException.
    /// </summary>
    internal static QualifiedRoutingCompilationResult Rejected(
        IEnumerable<QualifiedRoutingCompilationIssue> issues) => new(problem: null, issues);
}
