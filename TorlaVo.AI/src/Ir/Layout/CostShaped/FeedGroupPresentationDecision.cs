namespace TorlaVo.AI.Ir.Layout.CostShaped;

/// <summary>
/// One member of a channel group's feed: its net, whether the router reached the connector, the
/// route's cost, the price of labelling it instead, the pins' Manhattan span and the route's
/// detour over it (IU), the route's bends and the fewest the pins allow.
/// </summary>
internal sealed record FeedCandidate(
    string Net,
    bool Reachable,
    int RouteCost,
    int LabelPrice,
    long SpanIu,
    long DetourIu,
    int Bends,
    int MinBends);

/// <summary>
/// Whether a channel group's feeds are wired or all labelled, why, and the summed route cost and
/// label price the choice compared.
/// </summary>
internal sealed record FeedGroupPresentationDecision(bool Wired, string Reason, long SummedRouteCost, long SummedLabelPrice)
{
    /// <summary>Detour over the Manhattan span past which a feed is labelled (25.4 mm), as for a single net.</summary>
    private const long MaxDetourIu = 254_000L;

    /// <summary>Bends a feed may take beyond the fewest its pins allow, as for a single net.</summary>
    private const int BendAllowance = 2;

    /// <summary>
    /// A channel group is shown one way for all its members: wired only when every member was
    /// reached within the single-net detour and bend limits and the routes together cost no more
    /// than their labels; otherwise every member is labelled.
    /// </summary>
    internal static FeedGroupPresentationDecision Decide(IReadOnlyList<FeedCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        long labels = candidates.Sum(c => (long)c.LabelPrice);
        long routes = candidates.Sum(c => c.Reachable ? c.RouteCost : (long)int.MaxValue);
        if (candidates.Count == 0) return new(false, "no member has a feed pair", 0, 0);
        if (candidates.FirstOrDefault(c => !c.Reachable) is { } unreachable)
            return new(false, $"'{unreachable.Net}' unreachable", routes, labels);
        if (candidates.FirstOrDefault(c => c.DetourIu > MaxDetourIu || c.Bends > c.MinBends + BendAllowance) is { } detour)
            return new(false, $"'{detour.Net}' detours", routes, labels);
        return routes <= labels
            ? new(true, "routes cost no more than labels", routes, labels)
            : new(false, "routes cost more than labels", routes, labels);
    }
}
