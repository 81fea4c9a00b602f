namespace TorlaVo.AI.Telemetry;

/// <summary>
/// Token counts of one completion. <paramref name="IsAuthoritative"/> is true only when both counts
/// came from the gateway's usage object; otherwise they are character estimates.
/// </summary>
public sealed record LlmUsage(int InputTokens, int OutputTokens, bool IsAuthoritative);
