/*
 * Holds one task's persisted record for System.Text.Json: identity, parent link, workspace
 * location, status, access settings, snapshots, timestamps and event list. ProjectPath is derived
 * on read and never stored, while a null parent id or removal time is left out when writing.
 */
using System.Text.Json.Serialization;

namespace TorlaVo.KiCad.Core.Companion;

/// 一个任务的持久化身份、关系和生命周期状态。
public sealed record CompanionTaskRecord
{
    /// <summary>
    /// Gets 2 when the creator doesn't set it or the JSON lacks the property.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;
    public required Guid Id { get; init; }
    public required string Title { get; init; }
    public string? Kind { get; init; } = "chat";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ParentTaskId { get; init; }
    public required CompanionWorkspaceMode Mode { get; init; }
    public required string RepositoryPath { get; init; }
    public required string WorkspacePath { get; init; }
    public required string Branch { get; init; }
    public required string BaseCommit { get; init; }
    public string? ProjectFile { get; init; }
    /// <summary>
    /// Recomputed from WorkspacePath and ProjectFile on each read, so it is neither written nor
    /// read back; it is null when ProjectFile is null.
    /// </summary>
    [JsonIgnore] public string? ProjectPath => ProjectFile is null ? null : Files.Within(WorkspacePath, ProjectFile);
    public string? SessionBinding { get; init; }
    public required CompanionTaskStatus Status { get; init; }
    /// 任务创建时冻结的访问档位;后续继续任务不改变此值。
	public CompanionAccessMode AccessMode { get; init; } = CompanionAccessMode.AskForApproval;
    /// 当前所有者持久代际;快照导入不恢复生成进程所有权。
    public long AccessRevision { get; init; }
    public WorkspaceSnapshot? Baseline { get; init; }
    public WorkspaceSnapshot? ExpectedState { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required DateTimeOffset UpdatedAt { get; init; }
    /// 删除时间;只为相容保留。删除现在会移除任务。
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? RemovedAt { get; init; }
    /// <summary>
    /// Starts as an empty list; the list itself stays mutable even though the property is
    /// init-only.
    /// </summary>
    public List<CompanionTaskEvent> Events { get; init; } = [];
    /// <summary>
    /// Returns only the title, replacing the record's generated listing of every member.
    /// </summary>
    public override string ToString() => Title;
}
