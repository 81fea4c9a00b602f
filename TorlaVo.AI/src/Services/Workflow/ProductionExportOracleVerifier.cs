/*
 * Gates production export on the workflow's recorded board. The gate finds the placed board
 * artifact and parses it, then turns a lack of footprints, a missing Edge.Cuts outline and every
 * non-excluded DRC error or warning into review findings. A missing or unreadable board returns a
 * single error at once. Otherwise all checks run, and one info finding is returned only when
 * nothing else was found.
 */
using System.Globalization;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Drc;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// The production export's intrinsic gate: the recorded board artifact must exist, parse, carry
/// footprints and a board outline, and pass the design-rule check (each DRC error is a blocking
/// finding, each warning an advisory one).
/// </summary>
public sealed class ProductionExportOracleVerifier : IStageVerifier
{
    public WorkflowStage Stage => WorkflowStage.ProductionExport;

    public IReadOnlyList<ReviewFinding> Verify(DesignWorkflow workflow)
    {
        ArgumentNullException.ThrowIfNull(workflow);
        // A null path means no board artifact was recorded for the workflow.
        string? boardPath = BoardDeterministicVerifier.FindBoardArtifact(workflow);
        if (boardPath is null)
            return [Finding("Error", "No recorded BoardPlacement .kicad_pcb artifact exists to export.")];

        Board board;
        // Only I/O, access, parse and format failures become a finding; any other exception
        // reaches the caller.
        try
        {
            board = KicadPcbParser.ParseFile(boardPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ParseException or FormatException)
        {
            return [Finding("Error", $"The board {Path.GetFileName(boardPath)} could not be read: {ex.Message}")];
        }

        var findings = new List<ReviewFinding>();
        if (board.Footprints.Count == 0)
            findings.Add(Finding("Error", "The board has no footprints to fabricate."));
        if (!board.Shapes.Any(s => s.Layer == Core.Model.Layers.LayerId.EdgeCuts))
            findings.Add(Finding("Error", "The board has no Edge.Cuts outline."));

        // The check runs the default rule set with a fresh DrcSettings instance, after the
        // structural checks have already been added.
        var drc = DrcEngine.CreateDefault().Run(board, new DrcSettings());
        // Excluded violations are skipped, and severities other than Error and Warning add no
        // finding.
        foreach (var violation in drc.Violations.Where(v => !v.IsExcluded))
        {
            if (violation.Severity == DrcSeverity.Error)
                findings.Add(Finding("Error", $"DRC {violation.RuleId}: {violation.Description}"));
            else if (violation.Severity == DrcSeverity.Warning)
                findings.Add(Finding("Warning", $"DRC {violation.RuleId}: {violation.Description}"));
        }
        // The summary appears only when the list is empty, so a single DRC warning also suppresses
        // it.
        if (findings.Count == 0)
            findings.Add(Finding("Info", string.Create(CultureInfo.InvariantCulture,
                $"{Path.GetFileName(boardPath)}: {board.Footprints.Count} footprints, no DRC errors.")));
        return findings;
    }

    /// <summary>
    /// Every finding is stamped with the ProductionExport stage name.
    /// </summary>
    private static ReviewFinding Finding(string severity, string description) => new()
    {
        Stage = nameof(WorkflowStage.ProductionExport),
        Severity = severity,
        Description = description,
    };
}
