namespace TorlaVo.KiCad.Core.Checklists;

/// <summary>
/// One checklist file: identity, scope and checks. Source names the library checklist a project
/// copy came from; it stays null for library checklists themselves.
/// </summary>
public sealed record ChecklistDefinition
{
    public int SchemaVersion { get; init; } = 1;
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Version { get; init; } = "1.0.0";
    public string Scope { get; init; } = ChecklistScopes.Project;
    public ChecklistSource? Source { get; init; }
    public IReadOnlyList<CheckDefinition> Checks { get; init; } = [];
}

/// <summary>
/// The library checklist a project copy was taken from, with the SHA-256 of its stored bytes.
/// </summary>
public sealed record ChecklistSource
{
    public string Scope { get; init; } = "";
    public string Id { get; init; } = "";
    public string Version { get; init; } = "";
    public string Sha256 { get; init; } = "";
}
