namespace TorlaVo.AI.Telemetry;

/// <summary>One model call booked to a <see cref="TokenLedger"/>: route, run stage, tokens and duration.</summary>
public sealed record LlmCallUsage(
    string Route,
    string Stage,
    int InputTokens,
    int OutputTokens,
    bool TokensAreEstimated,
    TimeSpan Duration);
