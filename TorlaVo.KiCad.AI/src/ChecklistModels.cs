/*
 * Immutable data shapes for checklist runs: progress updates per check, a final run report with
 * results and fingerprint, hashed captured sources, the per-check AI request, and the run request
 * tying a task to a checklist definition.
 */
using System.Text.Json;
using TorlaVo.KiCad.Core.Checklists;
using TorlaVo.KiCad.Core.Companion;

namespace TorlaVo.KiCad.AI;

/// <summary>
/// Result defaults to null, so a progress update can be sent without a check result.
/// </summary>
public sealed record ChecklistProgress(string CheckId, int CompletedCount, int TotalCount, string Message, CheckResult? Result = null);

public sealed record ChecklistRunReport
{
    /// <summary>
    /// Defaults to 1 unless set during initialization.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public Guid RunId { get; init; }
    public Guid TaskId { get; init; }
    public string ChecklistId { get; init; } = "";
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset CompletedAt { get; init; }
    public bool Cancelled { get; init; }
    public bool InputStable { get; init; }
    /// <summary>
    /// Fingerprint and Results default to empty instances rather than null.
    /// </summary>
    public ReviewFingerprint Fingerprint { get; init; } = new();
    public IReadOnlyList<CheckResult> Results { get; init; } = [];
}

public sealed record ChecklistCapturedInput(string RelativePath, string Sha256);

/// <summary>
/// UnresolvedInputs defaults to null when omitted.
/// </summary>
public sealed record ChecklistAiRequest(
    CheckDefinition Check,
    JsonElement Context,
    IReadOnlyDictionary<string, JsonElement> Inputs,
    IReadOnlyList<ChecklistCapturedInput> Sources,
    IReadOnlyList<CrossProbeTarget> KnownTargets,
    ReviewFingerprint Fingerprint,
    bool CoverageComplete,
    IReadOnlyList<string>? UnresolvedInputs = null);

public sealed class ChecklistRunRequest
{
    public required CompanionTaskRecord Task { get; init; }
    public required ChecklistDefinition Definition { get; init; }
    public IReadOnlyDictionary<string, JsonElement> Inputs { get; init; }
}
