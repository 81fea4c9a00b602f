using TorlaVo.AI.Ir;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Universal vertical-pair shunt row for a same-instance "Row" block: several identical
/// capacitors / resistors, each spanning one internal 2-pin net with its second pin on a shared
/// ground reference. Each branch keeps its own symbol column inside ONE shared row at `laneY`
/// without overlapping, each ground pin gets its own GND symbol, and each signal pin routes
/// on its own staggered lead-in line — exposed as a <c>FeedPoint</c> for its consumer.
/// No topology detection: it bails when the block isn't that shape (different two-pin instances,
/// not every pin spanning ground), so a caller can fall back to another layout. Geometry only.
/// </summary>
public static class ParallelShuntLayout
{
    /// <summary>
    /// One grid step in 1 mil units; the other spacings are multiples of it so snapped positions
    /// stay on grid.
    /// </summary>
    private const long Grid = 25400L;
    /// <summary>Horizontal clearance between a symbol's right body edge and the next column
    /// (in 1 mil); keeps symbols, pin-anchored texts and wires clear of each other.</summary>
    private const long ColGap = 127000L;
    /// <summary>Grid stagger of the signal lead-in lines (in 1 mil).</summary>
    private const long RowStagger = 50800L;
    /// <summary>Vertical orientation of each symbol.</summary>
    private const double ShuntOrientation = 180d;

    /// <summary>
    /// Builds the row when <paramref name="block"/> is a same-instance vertical-pair parallel
    /// shunt — every part two-pin with exactly one shared ground pin — and returns the signal
    /// feeds. False (plan untouched) when it isn't that shape; <paramref name="contentX"/> is the
    /// content column left edge, <paramref name="laneY"/> the row's axial coordinate, symbols are
    /// appended to <paramref name="plan"/>, and per-pin consumer feeds to
    /// <paramref name="feeds"/>.
    /// </summary>
    public static bool Build(SchematicLayoutPlan plan, IPinGeometry geom,
        IReadOnlyList<DesignPart> block, long contentX, long laneY, List<FeedPoint> feeds)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(block);
        ArgumentNullException.ThrowIfNull(feeds);

        // Returning before any Add keeps the plan and feeds untouched for the fallback layout.
        if (!TryClassify(block, out string? gndNet) || gndNet is null)
        {
            return false;
        }

        long left = contentX;
        for (int i = 0; i < block.Count; i++)
        {
            var part = block[i];
            // TryClassify guarantees exactly one ground pin and one other pin per part, so both
            // First calls here always find a match.
            string gndKey = part.PinNets.First(kv => kv.Value.Equals(gndNet, StringComparison.Ordinal)).Key;
            var signal = part.PinNets.Where(kv => !kv.Key.Equals(gndKey, StringComparison.Ordinal))
                                     .Select(kv => (Pin: kv.Key, Net: kv.Value)).First();

            var origin = LayoutGrid.Snap(new Vector2L(left, laneY));
            // Mirror choice: the mirrored pose is used when it puts the signal pin at a lower Y
            // than the unmirrored one.
            long pinYNone = geom.PinPosition(part, signal.Pin, origin, ShuntOrientation,
                MirrorDirection.None).Y;
            var mir = geom.PinPosition(part, signal.Pin, origin, ShuntOrientation,
                          MirrorDirection.X).Y < pinYNone
                ? MirrorDirection.X : MirrorDirection.None;

            // The box is taken with the chosen mirror so the next column is spaced from the pose
            // actually placed.
            var box = geom.SymbolBox(part, origin, ShuntOrientation, mir);
            plan.Symbols.Add(new PlacedSymbol(part, origin, ShuntOrientation, mir,
                new TextPlacement(new Vector2L(RowStagger, -25400L),
                    new Vector2L(RowStagger, Grid)), HideValue: false));

            var sigPin = geom.PinPosition(part, signal.Pin, origin, ShuntOrientation, mir);
            var gndPin = geom.PinPosition(part, gndKey, origin, ShuntOrientation, mir);
            plan.PowerSymbols.Add(new PlannedPowerSymbol("GND", gndPin,
                new Vector2L(0, 1), 0d));

            // Each branch leads from its signal pin to its own staggered line, so the lines
            // stay clear of each other.
            var feedPoint = new Vector2L(sigPin.X, sigPin.Y - ((long)i * RowStagger));
            // A zero-length wire would be added for the first branch, so it is skipped and the
            // feed sits on the pin itself.
            if (feedPoint.Y != sigPin.Y)
            {
                plan.Wires.Add(new PlannedWire(sigPin, feedPoint));
            }
            feeds.Add(new FeedPoint(signal.Net, feedPoint));

            // The next column starts a fixed gap past this symbol's actual right edge, so parts of
            // different widths still never overlap.
            left = LayoutGrid.SnapCoord(box.Right + ColGap);
        }

        return true;
    }

    /// <summary>True when <paramref name="block"/> is a same-instance vertical-pair parallel
    /// shunt — every part two-pin and spanning one shared ground net — i.e. <see cref="Build"/>
    /// would lay it out.</summary>
    internal static bool Matches(IReadOnlyList<DesignPart> block)
    {
        ArgumentNullException.ThrowIfNull(block);
        return TryClassify(block, out _);
    }

    /// <summary>Classifies a "Row" block: every part two-pin, exactly one ground net shared by all
    /// of them, every other pin a distinct non-ground net.</summary>
    private static bool TryClassify(IReadOnlyList<DesignPart> block, out string? gndNet)
    {
        gndNet = null;
        // A single part is not a row, and anything but exactly two pins cannot be split into one
        // ground pin and one signal pin.
        if (block.Count < 2 || block.Any(p => p.PinNets.Count != 2))
        {
            return false;
        }

        // A ground net counts only if every part carries it; Distinct collapses a part whose two
        // pins both sit on it, so that case does not appear as two grounds.
        var grounds = block[0].PinNets.Values.Where(LayoutNets.IsGround)
            .Where(n => block.All(p => p.PinNets.Values.Contains(n, StringComparer.Ordinal)))
            .Distinct(StringComparer.Ordinal).ToList();
        if (grounds.Count != 1)
        {
            return false;
        }

        string gnd = grounds[0];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in block)
        {
            // A part with both pins on the ground net leaves no signal pin here, so it is rejected
            // rather than placed.
            var sig = part.PinNets.Values.Where(n => !n.Equals(gnd, StringComparison.Ordinal)).ToList();
            // Signal nets must be distinct across the row; two parts on the same net would share
            // one feed and the row no longer has one column per net.
            if (sig.Count != 1 || LayoutNets.IsGround(sig[0]) || !seen.Add(sig[0]))
            {
                return false;
            }
        }

        gndNet = gnd;
        return true;
    }
}
