/*
 * Declares immutable records for creating a task, logging its timestamped events, and capturing
 * workspace state.
 */
using System.Text.Json.Serialization;
using TorlaVo.KiCad.Core.Proto;

namespace TorlaVo.KiCad.Core.Companion;

/// <summary>
/// Only the first four values are required; Kind defaults to "chat" and the rest to null.
/// </summary>
public sealed record TaskCreateRequest(string Title, string RepositoryPath, CompanionWorkspaceMode Mode, string TargetBranch, string? BaseRef = null, string? SessionBinding = null, string? ProjectFile = null, string Kind = "chat");
/// <summary>
/// System.Text.Json omits Attachments and Mentions from output when they are null.
/// </summary>
public sealed record CompanionTaskEvent(
    DateTimeOffset Timestamp,
    string Kind,
    string Message,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<CompanionAttachment>? Attachments = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<CompanionMentionReference>? Mentions = null);

public sealed record WorkspaceSnapshot(string Head, string Branch, string IndexFingerprint, Dictionary<string, string> FileHashes, string Fingerprint, DateTimeOffset CapturedAt);
