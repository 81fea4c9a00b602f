/*
 * Holds the outcome of assembling a qualified support-cluster input: either Ready with the input
 * and no issues, or Indeterminate with issues only. Both factories go through one constructor that
 * normalizes issues and enforces that exactly one side is present.
 */
namespace TorlaVo.AI.Ir.Placement;

using System.Collections.Immutable;

internal sealed class QualifiedSupportClusterInputAssemblyResult
{
    private QualifiedSupportClusterInputAssemblyResult(
        QualifiedSupportClusterInputAssembly? input,
        IEnumerable<QualifiedSupportClusterInputAssemblyIssue> issues)
    {
        ArgumentNullException.ThrowIfNull(issues);

        // Issues are deduplicated and sorted by code, then ordinally by subject and diagnostic, so
        // the same set of issues gives the same array whatever order it arrives in.
        Issues = [.. issues
            .Distinct()
            .OrderBy(issue => issue.Code)
            .ThenBy(issue => issue.Subject, StringComparer.Ordinal)
            .ThenBy(issue => issue.Diagnostic, StringComparer.Ordinal)];
        // Throws for a null input with no issues, so Indeterminate with an empty sequence fails,
        // and for an input with issues.
        if ((input is null) == Issues.IsEmpty)
        {
            throw new ArgumentException("Qualified support-cluster assembly requires exactly one input or issues.");
        }
        Input = input;
        Outcome = input is null
            ? QualifiedSupportClusterInputAssemblyOutcome.Indeterminate
            : QualifiedSupportClusterInputAssemblyOutcome.Ready;
    }

    internal QualifiedSupportClusterInputAssemblyOutcome Outcome { get; }

    internal QualifiedSupportClusterInputAssembly? Input { get; }

    internal ImmutableArray<QualifiedSupportClusterInputAssemblyIssue> Issues { get; }

    /// <summary>
    /// The exception message lists only the issue codes, separated by semicolons.
    /// </summary>
    internal QualifiedSupportClusterInputAssembly RequireInput() =>
        Input ?? throw new InvalidOperationException(
            "Qualified support-cluster input is indeterminate: " +
            string.Join(';', Issues.Select(issue => issue.Code)));

    internal static QualifiedSupportClusterInputAssemblyResult Ready(
        QualifiedSupportClusterInputAssembly input) =>
        new(
            input ?? throw new ArgumentNullException(nameof(input)),
            []);

    internal static QualifiedSupportClusterInputAssemblyResult Indeterminate(
        IEnumerable<QualifiedSupportClusterInputAssemblyIssue> issues) =>
        new(null, issues);
}
