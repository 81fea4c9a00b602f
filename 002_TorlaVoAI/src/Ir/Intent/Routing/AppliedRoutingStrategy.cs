namespace TorlaVo.AI.Ir.Intent.Routing;

/// <summary>
/// A routing intent compiled for the router: the nets to route first, in order, and the track
/// width (nm) each promoted net class sets per net.
/// </summary>
public sealed record AppliedRoutingStrategy(IReadOnlyList<string> PromotedNetNames, IReadOnlyDictionary<string, long> TrackWidthsNm)
{
    /// <summary>No promotion and no widths: the router's own defaults.</summary>
    public static AppliedRoutingStrategy Empty { get; } = new([], new Dictionary<string, long>(StringComparer.Ordinal));
}
