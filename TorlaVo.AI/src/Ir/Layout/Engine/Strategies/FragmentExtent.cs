namespace TorlaVo.AI.Ir.Layout.Engine.Strategies;

/// <summary>
/// Bounding boxes for strategy fragments before composition places them on the IR grid.
/// </summary>
internal static class FragmentExtent
{
    /// <summary>Fixed-reach box spanning <paramref name="above"/> over and <paramref name="below"/> under the build lane.</summary>
    public static TorlaVo.Core.Geometry.Box2L FromReach(long originX, long buildLaneY, long above, long below) {
        // The box starts at lane - above and is above + below tall. For example, above 100 and
        // below 50 on lane 1000 gives Y from 900 with a height of 150 and zero width.
        return new TorlaVo.Core.Geometry.Box2L(
            new TorlaVo.Core.Geometry.Vector2L(originX, buildLaneY - above),
            new TorlaVo.Core.Geometry.Vector2L(0, above + below));
    }

    /// <summary>
    /// Measures the fragment-local bounding box by scanning every placed symbol/wire/anchor point
    /// produced by the recursive strategy. Empty fragments collapse to a zero-size box at the origin.
    /// </summary>
    public static TorlaVo.Core.Geometry.Box2L Measure(SchematicLayoutPlan scratch, IPinGeometry geom) {
        ArgumentNullException.ThrowIfNull(scratch);
        ArgumentNullException.ThrowIfNull(geom);
        bool any = false;
        // The starting values are sentinels. They are only read when at least one point was
        // included, which the any flag tracks.
        long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
        void Include(TorlaVo.Core.Geometry.Vector2L s) {
            any = true;
            minX = Math.Min(minX, s.X);
            minY = Math.Min(minY, s.Y);
            maxX = Math.Max(maxX, s.X);
            maxY = Math.Max(maxY, s.Y);
        }
        foreach (var ps in scratch.Symbols) {
            // Symbols contribute their full body box, not just their anchor, via the top-left and
            // bottom-right corners.
            var b = geom.SymbolBox(ps.Part, ps.Position, ps.Orientation, ps.Mirror);
            Include(b.Position);
            Include(new TorlaVo.Core.Geometry.Vector2L(b.Right, b.Bottom));
        }
        foreach (var w in scratch.Wires) {
            Include(w.Start);
            Include(w.End);
        }
        foreach (var j in scratch.Junctions) {
            Include(j.Position);
        }
        foreach (var p in scratch.PowerSymbols) {
            Include(p.At);
        }
        foreach (var l in scratch.BoundaryLabels) {
            Include(l.At);
        }
        // Both the flag origin and the rail point it ties to must fit inside the box.
        foreach (var f in scratch.FlagAnchors) {
            Include(f.FlagOrigin);
            Include(f.RailPoint);
        }
        foreach (var l in scratch.Labels) {
            Include(l.Position);
        }
        foreach (var nc in scratch.NoConnects) {
            Include(nc.Position);
        }

        // The box is stored as position plus size, so points at X 10 and 40 give X 10 with a width
        // of 30. With no points the result is a zero box at 0,0.
        return any
            ? new TorlaVo.Core.Geometry.Box2L(
                new TorlaVo.Core.Geometry.Vector2L(minX, minY),
                new TorlaVo.Core.Geometry.Vector2L(maxX - minX, maxY - minY))
            : new TorlaVo.Core.Geometry.Box2L(new TorlaVo.Core.Geometry.Vector2L(0, 0), new TorlaVo.Core.Geometry.Vector2L(0, 0));
    }
}
