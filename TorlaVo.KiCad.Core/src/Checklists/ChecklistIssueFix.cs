namespace TorlaVo.KiCad.Core.Checklists;

/// <summary>
/// One "Fix now" request: the selected issue and the resolution proposal shown for it.
/// </summary>
public sealed record ChecklistIssueFixRequest(
    ChecklistIssueResolutionRequest Issue,
    ChecklistIssueResolution Resolution);

/// <summary>
/// The parts of the checklist run report a fix is checked against.
/// </summary>
public sealed record ChecklistIssueFixReview(
    Guid RunId,
    Guid TaskId,
    string ChecklistId,
    bool InputStable,
    ReviewFingerprint Fingerprint,
    IReadOnlyList<CheckResult> Results);
