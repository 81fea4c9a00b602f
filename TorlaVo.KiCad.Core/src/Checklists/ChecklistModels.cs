/*
 * Immutable records describing checklist checks and how they run, a stored checklist with its
 * content hash, a preview of replacing a project checklist from a library copy, and a review
 * fingerprint.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TorlaVo.KiCad.Core.Checklists;

/// <summary>
/// With only Id set, a check is enabled, in the Schematic category, of kind ai, at review severity,
/// with no required inputs.
/// </summary>
public sealed record CheckDefinition
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Category { get; init; } = "Schematic";
    public bool Enabled { get; init; } = true;
    public string Kind { get; init; } = "ai";
    public string Severity { get; init; } = "review";
    public IReadOnlyList<string> RequiredInputs { get; init; } = [];
    public CheckExecution Execution { get; init; } = new();
}

public sealed partial record CheckExecution
{
    public string RunnerId { get; init; } = null!;
    public IReadOnlyDictionary<string, JsonElement> Parameters { get; init; } = null!;
    public string? Instructions { get; init; }
    public bool? EvidenceRequired { get; init; }
}

public sealed record StoredChecklist(
    ChecklistDefinition Definition,
    string ContentHash,
    string FilePath,
    bool IsReadOnly = false);

public sealed record ChecklistChange(string CheckId, string ChangeKind, string Title);

public sealed record ChecklistUpdatePreview(
    StoredChecklist Project,
    StoredChecklist Library,
    ChecklistDefinition Replacement,
    IReadOnlyList<ChecklistChange> Changes,
    bool HasLocalEdits)
{
    /// <summary>
    /// Review is needed if there are local edits, any listed change, or a project source hash that
    /// differs from the library hash; a null Source gives null, which differs from any non-null
    /// library hash.
    /// </summary>
    public bool RequiresReview => HasLocalEdits || Changes.Count > 0 ||
        Project.Definition.Source?.Sha256 != Library.ContentHash;
}

public sealed record ReviewFingerprint
{
    public string DesignSha256 { get; init; } = "";
    public string ChecklistSha256 { get; init; } = "";
    public string InputsSha256 { get; init; } = "";
    public string ExecutorVersion { get; init; } = "";
}
