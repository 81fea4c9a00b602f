namespace TorlaVo.KiCad.AI;

/// <summary>
/// Per-turn budget for the review agent: tool calls, output tokens and wall-clock minutes.
/// </summary>
public sealed record CompanionAiLimits(int MaxToolCalls = 32, int MaxOutputTokens = 8192, int MaxMinutes = 10);
