/*
 * Declares the private helper records and the stitching context that BoardGenerator's other parts
 * use while laying out a board. Most types only carry values. SlotReservation adds an all-zero
 * sentinel and a Top/Bottom swap. StitchingContext gathers the board, the layout outline,
 * footprint keepouts built once at construction and a list of placed points, which HasViaWithin
 * searches by squared distance.
 */
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Intent.Board;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    private sealed partial record BoardLayout
    {
    }

    private readonly record struct SilkCenterCandidate(Vector2L Center, long DisplacementRank, int StableRank);

    private readonly record struct FixedPlacement(
        string BlockInstance,
        string Value,
        long SlotX,
        long SlotY,
        double OrientationDegrees);

    private sealed partial record ConnectorMatingPose(
        BoardEdge Edge,
        Vector2L Direction,
        double OrientationDegrees,
        bool IsUsbCReceptacle);

    private readonly record struct SlotReservation(long Left, long Top, long Right, long Bottom)
    {
        public static SlotReservation None => default;

        /// <summary>
        /// The all-zero default doubles as None, so a real reservation whose four coordinates are
        /// all zero also reads as None.
        /// </summary>
        public bool IsNone => Left == 0L && Top == 0L && Right == 0L && Bottom == 0L;

        /// <summary>
        /// Only Top and Bottom trade places; no coordinate is negated. For example, (1, 2, 3, 8)
        /// becomes (1, 8, 3, 2).
        /// </summary>
        public SlotReservation MirroredY()
        {
            long top = Bottom;
            long bottom = Top;
            return new SlotReservation(Left, top, Right, bottom);
        }
    }

    private sealed record MatingFlushCandidate(DesignPart Part, ConnectorMatingPose Pose, Footprint Footprint);

    private sealed record DeclaredPlacementBoxes(
        string RefDes,
        (long X, long Y, long Right, long Bottom) Courtyard,
        (long X, long Y, long Right, long Bottom) Pads);

    private sealed partial class StitchingContext
    {
        private readonly Board _board;
        private readonly BoardLayout _layout;
        private readonly IReadOnlyList<(long X, long Y)> _outline;
        private readonly List<(long, long, long, long)> _keepouts;
        private readonly long _edgeKeepoutSq;
        private readonly List<Vector2L> _placed = new();

        public StitchingContext(Board board, int gndCode, BoardLayout layout, long perimeterPitchNm, long gridPitchNm)
        {
            _board = board;
            _layout = layout;
            GndCode = gndCode;
            _outline = layout.Points;
            PerimeterPitchNm = perimeterPitchNm;
            GridPitchNm = gridPitchNm;
            _keepouts = BuildFootprintKeepouts(board);
            // The distance is kept squared, so later checks can compare it against squared
            // distances without taking roots.
            long edgeKeepoutNm = 900_000L;
            _edgeKeepoutSq = edgeKeepoutNm * edgeKeepoutNm;
        }

        public Board Board => _board;

        public int GndCode { get; }

        public IReadOnlyList<(long X, long Y)> Outline => _outline;

        public long PerimeterPitchNm { get; }

        public long GridPitchNm { get; }

        public bool HasViaWithin(Vector2L position, long radius)
        {
            long radiusSq = radius * radius;
            // The boundary is inclusive: with radius 3, a point at distance exactly 3 gives 9 <= 9
            // and counts. An empty list yields false.
            return _placed.Exists(p => p.SquaredDistanceTo(position) <= radiusSq);
        }
    }
}
