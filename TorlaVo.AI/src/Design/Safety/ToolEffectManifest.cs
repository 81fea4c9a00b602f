namespace TorlaVo.AI.Design.Safety;

/// <summary>
/// The effect a kernel function has on the design, read from its snake_case name: its leading
/// verb says whether it only reads, only proposes, changes the design, or claims an authority no
/// agent holds (approval, release). A name with no known verb counts as mutating, so an unknown
/// tool is never let through as read-only.
/// </summary>
public static class ToolEffectManifest
{
    private static readonly HashSet<string> s_readOnlyVerbs = new(StringComparer.Ordinal)
    {
        "get", "read", "list", "find", "fetch", "search", "analyze", "check", "validate", "inspect",
        "run", "screenshot", "zoom", "pan", "fit", "highlight", "draw", "clear", "ask", "describe",
        "review", "measure", "query", "show",
    };

    private static readonly HashSet<string> s_proposalVerbs = new(StringComparer.Ordinal)
    {
        "propose", "suggest", "present", "recommend", "preview",
    };

    private static readonly HashSet<string> s_forbiddenVerbs = new(StringComparer.Ordinal)
    {
        "approve", "authorize", "sign", "release", "order",
    };

    public static ToolEffectKind ResolveKernelFunctionEffect(string functionName)
    {
        if (string.IsNullOrWhiteSpace(functionName))
            return ToolEffectKind.Mutating;
        // Kernel names may arrive qualified as "Plugin-function" or "Plugin.function".
        var name = functionName[(functionName.LastIndexOfAny(['-', '.']) + 1)..].ToLowerInvariant();
        var separator = name.IndexOf('_');
        var verb = separator < 0 ? name : name[..separator];
        if (s_forbiddenVerbs.Contains(verb)) return ToolEffectKind.ForbiddenAuthority;
        if (s_readOnlyVerbs.Contains(verb)) return ToolEffectKind.ReadOnly;
        if (s_proposalVerbs.Contains(verb)) return ToolEffectKind.ProposalOnly;
        return ToolEffectKind.Mutating;
    }
}
