namespace TorlaVo.KiCad;

/// <summary>
/// Per-task state of a checklist run's progress view. ChecklistPanel and CompanionView keep a
/// slot for it but read none of its members yet.
/// </summary>
public sealed class ChecklistRunViewState;
