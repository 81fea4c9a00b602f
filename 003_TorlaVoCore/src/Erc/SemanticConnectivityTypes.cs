/*
 * Holds semantic connectivity check results: each mismatch groups pins with the net each should
 * join, and a report collects the mismatches.
 */
using System.Collections.Generic;

namespace TorlaVo.Core.Erc;

public readonly record struct ExpectedPinNet(string Reference, string Pin, string ExpectedNet);

public sealed record SemanticConnectivityMismatch(
    SemanticConnectivityMismatchKind Kind,
    string Message,
    IReadOnlyList<ExpectedPinNet> Pins);

public sealed record SemanticConnectivityReport(IReadOnlyList<SemanticConnectivityMismatch> Mismatches)
{
    /// <summary>
    /// A report is consistent exactly when its mismatch list is empty.
    /// </summary>
    public bool IsConsistent => Mismatches.Count == 0;

    /// <summary>
    /// Shared report with an empty array, so IsConsistent is true.
    /// </summary>
    public static SemanticConnectivityReport Consistent { get; } =
        new(System.Array.Empty<SemanticConnectivityMismatch>());
}
