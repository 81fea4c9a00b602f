/*
 * Two immutable records carry the outcome of an add-in install and its recorded state.
 */
using System.Text.Json;

namespace TorlaVo.KiCad.Core;

public sealed record AddInInstallResult(bool Success, string Message, string StatusPath, bool RolledBack = false);

/// <summary>
/// Success and RolledBack default to false, and BackupDirectory to null, when omitted.
/// </summary>
public sealed record AddInInstallStatus(
    string State,
    string Version,
    string Message,
    DateTimeOffset UpdatedAtUtc,
    bool Success = false,
    bool RolledBack = false,
    string? BackupDirectory = null);
