/*
 * Immutable records for native check results: each check holds summary counts and its findings,
 * and each finding holds its located items.
 */
using System.Collections.Generic;

namespace TorlaVo.KiCad.AI;

public sealed record CompanionNativeInput(string RelativePath, string Sha256);
public sealed record CompanionNativeItem(string Uuid, string Description, double XMillimeters, double YMillimeters);

/// <summary>
/// TotalItemCount is stored independently of Items, so nothing ties it to Items.Count.
/// </summary>
public sealed record CompanionNativeFinding(
    string Type,
    string Severity,
    string Description,
    bool Excluded,
    string SheetUuidPath,
    IReadOnlyList<CompanionNativeItem> Items,
    int TotalItemCount)
{
    /// <summary>
    /// Category is not a constructor parameter; it stays null unless set in an object initializer.
    /// </summary>
    public string? Category { get; init; }
}

/// <summary>
/// Every count is passed in as given rather than computed from Findings, and ExitCode may be null.
/// </summary>
public sealed record CompanionNativeCheck(
    string Check,
    string Status,
    int? ExitCode,
    int ErrorCount,
    int WarningCount,
    int ExcludedCount,
    int UnconnectedCount,
    int ParityCount,
    int FindingCount,
    IReadOnlyList<CompanionNativeFinding> Findings,
    IReadOnlyList<string> IgnoredChecks,
    string ReportHandle);
