using TorlaVo.Core.Routing.Strategy;

namespace TorlaVo.AI.Ir.Intent.Routing;

/// <summary>
/// A routing intent compiled for the router: the nets to route first, in order, and the track
/// width (nm) each promoted net class sets per net.
/// </summary>
public sealed record AppliedRoutingStrategy(IReadOnlyList<string> PromotedNetNames, IReadOnlyDictionary<string, long> TrackWidthsNm)
{
    /// <summary>No promotion and no widths: the router's own defaults.</summary>
    public static AppliedRoutingStrategy Empty { get; } = new([], new Dictionary<string, long>(StringComparer.Ordinal));

    /// <summary>True when the strategy promotes a net or sets a width, so routing under it differs from the defaults.</summary>
    public bool HasEffect => PromotedNetNames.Count > 0 || TrackWidthsNm.Count > 0;

    /// <summary>
    /// Puts the strategy into autoroute settings: the promoted nets become the hard nets (when
    /// there are any) and each width becomes a width override of the board net of that name;
    /// names the board lacks are left out.
    /// </summary>
    public void ApplyTo(AutorouteSettings settings, TorlaVo.Core.Model.Board board)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(board);
        if (PromotedNetNames.Count > 0)
        {
            settings.HardNetNames = PromotedNetNames;
        }

        foreach (var (name, width) in TrackWidthsNm)
        {
            if (board.Nets.TryGetCode(name, out var code) && code > 0)
            {
                settings.WidthOverridesNm[code] = width;
            }
        }
    }
}
