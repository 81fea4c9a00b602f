namespace TorlaVo.KiCad;

/// <summary>
/// The component selected in a task's saved design that a revision update would replace: the
/// task, the component's key and reference in the design, and the exact cloud revision it uses.
/// </summary>
public sealed record LibraryRevisionTaskTarget(
    Guid TaskId,
    string ComponentKey,
    string Reference,
    Guid ComponentId,
    Guid RevisionId,
    string ContentKey);
