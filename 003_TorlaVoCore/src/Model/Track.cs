using TorlaVo.Core.Geometry;

namespace TorlaVo.Core.Model;

/// <summary>
/// A straight copper segment (KiCad <c>segment</c>). Coordinates and width in nm.
/// </summary>
public sealed class Track : LayeredBoardItem
{
    public Vector2L Start { get; set; }
    public Vector2L End { get; set; }
    public long Width { get; set; }
    public int NetCode { get; set; }
    public bool IsLocked { get; set; }
    /// <summary>The net as the file named it (code or name) when that differs from NetCode.</summary>
    public string? RawNetReference { get; set; }
    /// <summary>The net code read from the file before any renumbering.</summary>
    public int? SourceNetCode { get; set; }
    public long? SolderMaskMargin { get; set; }
    /// <summary>Source tokens of the segment the model does not interpret.</summary>
    public List<UnknownSExprNode> UnknownTokens { get; } = [];
}

/// <summary>
/// A copper arc (KiCad <c>arc</c> track) through Start, Mid and End.
/// </summary>
public sealed class TrackArc : LayeredBoardItem
{
    public Vector2L Start { get; set; }
    public Vector2L Mid { get; set; }
    public Vector2L End { get; set; }
    public long Width { get; set; }
    public int NetCode { get; set; }
    public bool IsLocked { get; set; }
}
