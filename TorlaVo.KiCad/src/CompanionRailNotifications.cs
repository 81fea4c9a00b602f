namespace TorlaVo.KiCad;

/// <summary>
/// Counts shown on the collapsed icon rail: tasks whose AI is running, tasks that wait for the
/// user, and tasks with updates not yet seen.
/// </summary>
public sealed record CompanionRailNotifications(int RunningCount, int AttentionCount, int UnreadCount);
