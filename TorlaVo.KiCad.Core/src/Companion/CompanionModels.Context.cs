/*
 * Immutable records that carry companion context: a mention tied to a task, a snapshot of a KiCad
 * editor session, and a footprint's position and content.
 */
namespace TorlaVo.KiCad.Core.Companion;

/// <summary>
/// Only the first five values are required, and the rest default to null when omitted.
/// </summary>
public sealed record CompanionMentionReference(
    Guid TaskId,
    string Kind,
    string Name,
    string Token,
    string IdentityKey,
    string? DocumentPath = null,
    Guid? ItemId = null,
    string? SheetKey = null,
    string? Domain = null,
    Guid? ServerId = null,
    string? ConfigurationFingerprint = null,
    bool? Enabled = null,
    bool? Trusted = null);

public sealed record KicadSessionContext(
    string Identity,
    EditorKind Editor,
    string? Version,
    string? ProjectFile,
    string? DocumentFile,
    IReadOnlyList<string> SelectedIds,
    bool CanReadSelection);

/// <summary>
/// Record equality compares Payload by array reference, not by byte content.
/// </summary>
public sealed record KicadFootprintState(
    string Id,
    long XNm,
    long YNm,
    string Hash,
    byte[] Payload);
