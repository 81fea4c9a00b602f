namespace TorlaVo.AI.Gateway;

/// <summary>
/// One single-shot completion: the route is sent as <c>model</c>; the system message, when
/// present, precedes the user prompt. A null temperature leaves the gateway default; a null run
/// tag falls back to the ambient <see cref="LlmRunContext"/> tag.
/// </summary>
public sealed record LlmRequest(
    string Route,
    string Prompt,
    string? System = null,
    int MaxTokens = 4096,
    double? Temperature = null,
    string? RunTag = null);
