namespace TorlaVo.Core.DesignQuality.Repair;

/// <summary>What asking an AI cost for one question: the last route called, how many calls, tokens in and out, and whether it escalated.</summary>
public sealed record AiAttempt(string Route, int Attempts, int InputTokens, int OutputTokens, bool Escalated);
