using TorlaVo.Core.Geometry;
using TorlaVo.KiCad.Engineering;

namespace TorlaVo.KiCad;

public sealed partial class DesignReviewControl
{
    /// <summary>
    /// Highlights the reviewed zone and its net and marks the candidate necks, framing them (or the
    /// zone); false when the zone is not on this board.
    /// </summary>
    public bool FocusCopperConnectionIssue(ConnectionWidthReview review)
    {
        if (_snapshot?.Board?.Zones.FirstOrDefault(zone => zone.Id == review.ZoneId) is not { } zone) return false;
        ClearHighlights();
        _highlightedItems.Add(zone.Id);
        _highlightedNet = _snapshot.Board.Nets.All.FirstOrDefault(net => net.Name == review.NetName)?.NetCode;
        foreach (var span in review.Candidates) _markers.Add(new Vector2L((span.Start.X + span.End.X) / 2, (span.Start.Y + span.End.Y) / 2));
        var points = review.Candidates.Count > 0
            ? review.Candidates.SelectMany(span => new[] { span.Start, span.End }).ToArray()
            : zone.Outlines.SelectMany(outline => outline).ToArray();
        if (points.Length == 0) { InvalidateVisual(); return true; }
        FrameBox(points.Skip(1).Aggregate(new Box2L(points[0], Vector2L.Zero), (box, point) => box.Union(new Box2L(point, Vector2L.Zero))));
        return true;
    }
}
