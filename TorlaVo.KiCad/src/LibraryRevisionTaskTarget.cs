namespace TorlaVo.KiCad;

/// <summary>
/// The component selected in a task's saved design that a revision update would replace: the
/// task, the component's key and reference in the design, the exact cloud revision it uses, and
/// the task as captured (its repository, workspace and base commit name its registered source).
/// </summary>
public sealed record LibraryRevisionTaskTarget(
    Guid TaskId,
    string ComponentKey,
    string Reference,
    Guid ComponentId,
    Guid RevisionId,
    string ContentKey,
    TorlaVo.KiCad.Core.Companion.CompanionTaskRecord Task);
