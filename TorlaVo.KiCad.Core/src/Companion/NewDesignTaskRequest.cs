namespace TorlaVo.KiCad.Core.Companion;

/// <summary>
/// A task on a new blank KiCad project named ProjectName, created in its own Git repository
/// under ParentDirectory.
/// </summary>
public sealed record NewDesignTaskRequest(string Title, string ParentDirectory, string ProjectName, string Kind = "chat");
