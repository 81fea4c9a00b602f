using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;

namespace TorlaVo.Core.DesignQuality;

/// <summary>What a board quality rule sees besides the board: the run's settings and the board itself.</summary>
public sealed class BoardQualityContext
{
    public BoardQualityContext(QualitySettings settings, Board board)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Board = board ?? throw new ArgumentNullException(nameof(board));
    }

    public QualitySettings Settings { get; }

    public Board Board { get; }

    /// <summary>Board position of a pad of the footprint (pads keep board coordinates, in nm).</summary>
    public static Vector2L AbsolutePadPosition(Footprint footprint, Pad pad)
    {
        ArgumentNullException.ThrowIfNull(footprint);
        ArgumentNullException.ThrowIfNull(pad);
        if (!footprint.Pads.Contains(pad)) throw new ArgumentException("The pad does not belong to the footprint.", nameof(pad));
        return pad.AbsolutePosition;
    }
}
