using TorlaVo.AI.Telemetry;

namespace TorlaVo.AI.Gateway;

/// <summary>The reply text of one completion, its token usage and the wall-clock time it took.</summary>
public sealed record LlmCompletion(string Content, LlmUsage Usage, TimeSpan Elapsed);
