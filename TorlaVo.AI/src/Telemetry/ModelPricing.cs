namespace TorlaVo.AI.Telemetry;

/// <summary>A route's price: US dollars per million input tokens and per million output tokens.</summary>
public sealed record ModelPricing(string Route, decimal InputUsdPerMillion, decimal OutputUsdPerMillion)
{
    public decimal CostUsd(long inputTokens, long outputTokens)
        => ((inputTokens * InputUsdPerMillion) + (outputTokens * OutputUsdPerMillion)) / 1_000_000m;
}
