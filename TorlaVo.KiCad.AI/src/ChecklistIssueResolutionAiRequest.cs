/*
 * Immutable request pairing a checklist AI review with one check result and its evidence; design
 * context and documents may be omitted.
 */
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Callers may leave DesignContext and Documents out, in which case both are null.
/// </summary>
public sealed record ChecklistIssueResolutionAiRequest(
    ChecklistAiRequest Review,
    CheckResult Result,
    CheckEvidence Evidence,
    ChecklistIssueDesignContext? DesignContext = null,
    ChecklistIssueDocuments? Documents = null);
