using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.AI.Ir;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    private sealed partial record ConnectorMatingPose
    {
        /// <summary>True when the pose faces straight out along its edge's perimeter axis (its direction is the edge's outward normal).</summary>
        public bool UsesPerimeterReferenceAxes => Direction == EdgeDirection(Edge);
    }

    private sealed partial class StitchingContext
    {
        /// <summary>
        /// Places a GND stitching via at <paramref name="position"/> when the point is board
        /// material, keeps the edge clearance from every boundary, lies outside every footprint
        /// box (grown by the via's half ring), keeps the minimum spacing to the stitching vias
        /// already placed, is clear of foreign copper and of via keepouts. Returns false and
        /// changes nothing otherwise.
        /// </summary>
        public bool TryPlaceVia(Vector2L position)
        {
            if (!_layout.ContainsMaterialPoint(position)) return false;
            foreach (var boundary in _layout.Boundaries)
            {
                for (int index = 0; index < boundary.Count; index++)
                {
                    var (ax, ay) = boundary[index];
                    var (bx, by) = boundary[(index + 1) % boundary.Count];
                    if (SegmentGeometry.SquaredPointToSegmentDistance(position, new Vector2L(ax, ay), new Vector2L(bx, by)) < _edgeKeepoutSq)
                        return false;
                }
            }
            const long halfRingNm = StitchViaDiameterNm / 2;
            if (_keepouts.Exists(box => position.X > box.Item1 - halfRingNm && position.X < box.Item3 + halfRingNm
                                        && position.Y > box.Item2 - halfRingNm && position.Y < box.Item4 + halfRingNm))
                return false;
            if (HasViaWithin(position, StitchMinSpacingNm - 1)
                || ForbidsViasAt(_board, position)
                || !ClearOfForeignCopper(_board, GndCode, position))
                return false;

            var via = BuildStitchingVia(position, GndCode, _board.LayerOrder.Where(layer => layer.IsCopperLayer()).ToList());
            _board.Vias.Add(via);
            _board.FileOrderedItems.Add(via);
            _placed.Add(position);
            return true;
        }
    }

    /// <summary>
    /// The lookups the attract repair works from: each block instance's design parts and each
    /// board footprint by reference.
    /// </summary>
    private sealed class AttractRepairIndex
    {
        public Dictionary<string, IReadOnlyList<DesignPart>> byInstance = new(StringComparer.Ordinal);
        public Dictionary<string, Footprint> byRef = new(StringComparer.Ordinal);

        /// <summary>The placed footprints of a block's parts, in the block's part order; empty for an unknown block.</summary>
        public List<Footprint> Members(string blockId)
            => byInstance.TryGetValue(blockId, out var parts)
                ? parts.Select(part => byRef.GetValueOrDefault(part.RefDes)).OfType<Footprint>().ToList()
                : [];
    }

    /// <summary>The fiducial spots tried when a corner's own spot is taken.</summary>
    private static class FiducialFallback
    {
        /// <summary>
        /// Footprint origins for one quadrant, in order: for each ring offset, the point that far in
        /// from the quadrant's corner on both axes, then that point slid toward the board middle
        /// along each axis in fiducial slide steps, never past the middle.
        /// </summary>
        public static IEnumerable<(long X, long Y)> CandidatesInOrder(
            (long X, long Y)[] corners, (bool left, bool top) quadrant, (long X, long Y) middle, long[] rings)
        {
            var corner = corners.First(point =>
                (quadrant.left ? point.X == corners.Min(c => c.X) : point.X == corners.Max(c => c.X))
                && (quadrant.top ? point.Y == corners.Min(c => c.Y) : point.Y == corners.Max(c => c.Y)));
            long stepX = quadrant.left ? 1 : -1, stepY = quadrant.top ? 1 : -1;
            bool BeforeMiddle(long value, long mid, long step) => step > 0 ? value <= mid : value >= mid;
            foreach (var ring in rings)
            {
                var start = (X: corner.X + stepX * ring, Y: corner.Y + stepY * ring);
                if (!BeforeMiddle(start.X, middle.X, stepX) || !BeforeMiddle(start.Y, middle.Y, stepY)) continue;
                yield return start;
                for (long slide = FiducialSlideStepNm; ; slide += FiducialSlideStepNm)
                {
                    bool alongX = BeforeMiddle(start.X + stepX * slide, middle.X, stepX);
                    bool alongY = BeforeMiddle(start.Y + stepY * slide, middle.Y, stepY);
                    if (!alongX && !alongY) break;
                    if (alongX) yield return (start.X + stepX * slide, start.Y);
                    if (alongY) yield return (start.X, start.Y + stepY * slide);
                }
            }
        }
    }
}
