using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Routing;

/// <summary>One connection to route and verify: its two ends, the layer it starts on, the track width and its net.</summary>
public sealed record RouteAndVerifyRequest(Vector2L Start, Vector2L End, LayerId Layer, long Width, int NetCode);

/// <summary>The copper a routing pass committed: its tracks and vias as they stood when captured.</summary>
public sealed record RoutedCopperSnapshot(IReadOnlyList<RoutedTrack> Tracks, IReadOnlyList<RoutedVia> Vias)
{
    /// <summary>Copies the board's tracks and vias (position, layer, width, net) so later edits do not change it.</summary>
    public static RoutedCopperSnapshot Capture(Board board)
    {
        ArgumentNullException.ThrowIfNull(board);
        return new(
            board.Tracks.Select(t => new RoutedTrack(t.Start, t.End, t.Layer, t.Width, t.NetCode)).ToArray(),
            board.Vias.Select(v => new RoutedVia(v.Position, v.TopLayer, v.BottomLayer, v.NetCode)).ToArray());
    }
}

/// <summary>A track of a <see cref="RoutedCopperSnapshot"/>.</summary>
public sealed record RoutedTrack(Vector2L Start, Vector2L End, LayerId Layer, long Width, int NetCode);

/// <summary>A via of a <see cref="RoutedCopperSnapshot"/>.</summary>
public sealed record RoutedVia(Vector2L Position, LayerId TopLayer, LayerId BottomLayer, int NetCode);
