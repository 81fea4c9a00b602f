namespace TorlaVo.AI.Specialists;

/// <summary>
/// One specialist: its id and title, whether it reviews or designs, the model route it falls back
/// to, the tools it may use (<c>Plugin</c> for a whole plugin, <c>Plugin.function</c> for one
/// function), its per-session token budget and its system prompt.
/// </summary>
public sealed class SpecialistDefinition
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public SpecialistKind Kind { get; init; } = SpecialistKind.Reviewer;
    public string ModelRoute { get; init; } = string.Empty;
    public IReadOnlyList<string> ToolSet { get; init; } = [];
    public long BudgetTokens { get; init; } = 200_000;
    public string SystemPrompt { get; init; } = string.Empty;

    /// <summary>The system prompt a session of this specialist starts with.</summary>
    public string ComposeSystemPrompt() => SystemPrompt.Trim();
}

/// <summary>
/// Marks a specialist tool plugin whose functions change the design; a session scoped to such a
/// plugin is edit-capable and its turns run on a safety branch.
/// </summary>
public interface IMutatingTool;
