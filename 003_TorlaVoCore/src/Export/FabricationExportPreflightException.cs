namespace TorlaVo.Core.Export;

/// <summary>One reason a board failed a check the fabrication export requires: the check's issue code and its message.</summary>
public sealed record FabricationExportPreflightIssue(string Code, string Message);

/// <summary>
/// Thrown by <see cref="FabricationExporter"/> when the board fails a check the export requires
/// (the physical stackup, the copper layers asked for, the drill program, the fabrication
/// documentation), with every issue that check found; no package is completed.
/// </summary>
public sealed class FabricationExportPreflightException(string summary, IReadOnlyList<FabricationExportPreflightIssue> issues)
    : InvalidOperationException(summary + ": " + string.Join("; ", issues.Select(issue => issue.Code + ": " + issue.Message)))
{
    public IReadOnlyList<FabricationExportPreflightIssue> Issues { get; } = issues;
}
