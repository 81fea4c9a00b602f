using TorlaVo.AI.Ir.Layout.Engine;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Identifies a "dense IC" — the hub of a passive-hub block that carries
/// many signal pins on a single geometric edge.
/// </summary>
internal static class DenseIcClassifier
{
    /// <summary>
    /// Number of signal pins on one edge at which the hub counts as dense.
    /// </summary>
    public const int SignalPinThreshold = 6;

    /// <summary>
    /// The block must match the hub-and-spokes shape before pinout matters.
    /// </summary>
    public static bool IsDense(BlockLayoutContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        return IsDense(ctx.Block, ctx.Geom);
    }

    /// <inheritdoc cref="IsDense(BlockLayoutContext)"/>
    /// <remarks>
    /// Internal overload taking the raw block + geometry for callers that
    /// don't have a <see cref="BlockLayoutContext"/>.
    /// </remarks>
    internal static bool IsDense(IReadOnlyList<DesignPart> block, IPinGeometry geom)
    {
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(geom);
        if (!PassiveHubLayout.Matches(block))
            return false;

        // Matches has already accepted the block, so a part with three or more pins is taken to
        // exist and First picks it as the hub.
        var hub = block.First(p => p.PinNets.Count >= 3);
        return MaxSignalPinsOnOneEdge(hub, geom) >= SignalPinThreshold;
    }

    /// <summary>
    /// Largest count of signal pins (ones whose net passes
    /// <see cref="LayoutNets.IsSignal"/>) that fall on the same geometric
    /// edge of <paramref name="hub"/>. Edge bucket is decided by comparing
    /// each pin's body-frame position against the symbol's bounding box.
    /// </summary>
    public static int MaxSignalPinsOnOneEdge(DesignPart hub, IPinGeometry geom)
    {
        ArgumentNullException.ThrowIfNull(hub);
        ArgumentNullException.ThrowIfNull(geom);
        // Pins and box are measured at the origin with no rotation or mirroring, so the edge
        // buckets reflect the symbol's own body frame rather than its placed orientation.
        var box = geom.SymbolBox(hub, new Vector2L(0, 0), 0, MirrorDirection.None);
        // Only the horizontal midpoint is needed: top and bottom are decided by a distance band,
        // and everything else splits left or right of this line.
        var centerX = (box.Position.X + box.Right) / 2;

        var counts = new Dictionary<Edge, int>();
        foreach (var (pin, net) in hub.PinNets)
        {
            if (!LayoutNets.IsSignal(net)) continue;
            var p = geom.PinPosition(hub, pin, new Vector2L(0, 0), 0, MirrorDirection.None);
            var edge = ClassifyEdge(p, box, centerX);
            counts[edge] = counts.GetValueOrDefault(edge) + 1;
        }

        // A hub with no signal pins yields zero instead of Max throwing on an empty sequence.
        return counts.Count == 0 ? 0 : counts.Values.Max();
    }

    private static Edge ClassifyEdge(Vector2L p, Box2L box, long centerX)
    {
        var threshold = 25400L;
        // Top is tested before bottom, so on a box shorter than twice the band a pin inside both
        // bands counts as top.
        if (p.Y <= box.Position.Y + threshold) return Edge.Top;
        if (p.Y >= box.Bottom - threshold) return Edge.Bottom;
        // A pin exactly on the midpoint counts as right.
        return p.X >= centerX ? Edge.Right : Edge.Left;
    }

    private enum Edge { Left, Right, Top, Bottom }
}
