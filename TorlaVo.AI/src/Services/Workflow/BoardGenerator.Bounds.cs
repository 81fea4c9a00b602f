using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    /// <summary>
    /// Ink boxes of the visible front-fabrication texts measured so far, and the ids of the texts
    /// already counted.
    /// </summary>
    private struct TextBoundsAccumulator
    {
        internal HashSet<Guid> seen;
        internal List<Box2L> bounds;
    }

    /// <summary>
    /// The axis-aligned extent of points turned by <see cref="angle"/> degrees; <see cref="any"/>
    /// tells whether a point was included yet.
    /// </summary>
    private struct RotationBounds
    {
        internal double angle;
        internal long minX;
        internal long minY;
        internal long maxX;
        internal long maxY;
        internal bool any;
    }
}
