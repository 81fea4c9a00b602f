namespace TorlaVo.AI.Configuration;

/// <summary>
/// Provider connection and feature settings for AI calls. Every model is reached through the
/// TorlaVo Web gateway: <see cref="Endpoint"/> is its OpenAI-compatible base address and
/// <see cref="ModelId"/> the route sent as <c>model</c>.
/// </summary>
public sealed class AiProviderSettings
{
    public AiProviderType Provider { get; set; } = AiProviderType.TorlaVoWeb;

    /// <summary>Gateway base address; null or empty selects the built-in address.</summary>
    public string? Endpoint { get; set; }

    /// <summary>The default route (model) of every call that does not name its own.</summary>
    public string? ModelId { get; set; }

    public string? DeploymentName { get; set; }

    public string? ApiKey { get; set; }

    /// <summary>The reference-corpus review api and its bearer key.</summary>
    public string? ReviewApiBaseUrl { get; set; }

    public string? ReviewApiKey { get; set; }

    public string? PlannerRoute { get; set; }

    public string? ReviewerRoute { get; set; }

    public string? JudgeRoute { get; set; }

    public string? BlockAuthorRoute { get; set; }

    /// <summary>Per-specialist route overrides, keyed by specialist id.</summary>
    public Dictionary<string, string>? SpecialistRoutes { get; set; }

    public bool EnableBlockGrounding { get; set; }

    /// <summary>Whether schematic generation runs the layout-intent author and guard (off: the plain compile).</summary>
    public bool EnableLayoutIntent { get; set; }

    public bool EnableBoardLayoutIntent { get; set; }

    public bool EnableDeterministicBoardFloorplan { get; set; }

    public bool EnableBoardRenderReview { get; set; }

    public bool RequireKicadOracle { get; set; }

    /// <summary>The token budget of one quality-iteration run; 0 sets none.</summary>
    public long IterationBudgetTokens { get; set; }

    /// <summary>The key to send, read at call time; empty when the account is not connected.</summary>
    public string ResolveApiKey() => ApiKey ?? string.Empty;
}
