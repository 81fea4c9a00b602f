using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Bespoke layout: a block of power test points. These are <c>Connector:TestPoint</c> parts,
/// each with one pin on a supply or ground net. They are laid in a left-to-right row. Each
/// flag pin sits on its grid point, with a stub to its supply symbol. The GND symbol goes below
/// the pin and a positive rail's symbol goes above it. The refdes sits beside the flag.
/// </summary>
public static class TestPointRowLayout
{
    /// <summary>
    /// One schematic grid step. Pitches, stub lengths and reaches here are whole multiples of it
    /// (the pitch is 6 steps, the stubs 2), so snapping them does not move anything.
    /// </summary>
    private const long Grid = 25_400;

    /// <summary>Offset between adjacent test-point flag pins.</summary>
    private const long TpPitch = 152_400;

    /// <summary>Length of the stub from each flag pin to its supply symbol pin.</summary>
    private const long PowerStubLen = 50_800;

    /// <summary>Where the flag refdes sits, horizontally offset from the pin.</summary>
    private const long RefdesBesidePad = 50_800;

    /// <summary>The test-point symbol's library id (a 1-pin connector whose pin IS the flag).</summary>
    private const string TestPointLibId = "Connector:TestPoint";

    /// <summary>Reach of the row above a flag pin (the positive rail's power stub).</summary>
    public const long AboveReach = 101_600;
    /// <summary>Reach of the row below a flag pin (the GND power stub).</summary>
    public const long BelowReach = 101_600;

    /// <summary>
    /// True when <paramref name="block"/> is exactly the power test point row: two or more
    /// <c>Connector:TestPoint</c> parts, each with its single pin on a +rail/GND net.
    /// </summary>
    public static bool Matches(IReadOnlyList<DesignPart> block)
    {
        // A null block is a caller error. An empty or single-part block simply fails to match.
        ArgumentNullException.ThrowIfNull(block);
        // Every part must qualify. One non-power or multi-pin part rejects the whole row.
        return block.Count >= 2 && block.All(IsPowerTestPoint);
    }

    /// <summary>
    /// Places <paramref name="block"/> (a validated <see cref="Matches"/> group) starting at
    /// (<paramref name="originX"/>, <paramref name="laneY"/>). The first flag goes at that origin,
    /// and the rest follow to the right at <see cref="TpPitch"/>. Each supply symbol is planned
    /// at the end of a vertical stub from its flag pin. The stub's side follows the rail's
    /// polarity: GND below the pin, positive rail above. Returns false on mismatch.
    /// </summary>
    public static bool Build(
        SchematicLayoutPlan plan, IPinGeometry geom, IReadOnlyList<DesignPart> block,
        long originX, long laneY)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(geom);
        ArgumentNullException.ThrowIfNull(block);
        // Build re-checks the match itself, so callers get false rather than a half-built plan.
        if (!Matches(block)) return false;
        // Ordinal order gives a stable left-to-right sequence by refdes, for example "TP1",
        // "TP10", "TP2". It is not a numeric order.
        List<DesignPart> tps = [.. block.OrderBy(p => p.RefDes, StringComparer.Ordinal)];
        // Only the start is snapped. Each later X is the previous one plus one pitch, so with
        // originX 0 the flags land at 0, 152_400, 304_800 and so on.
        long x = LayoutGrid.SnapCoord(originX);
        foreach (DesignPart tp in tps)
        {
            // Values and Keys are enumerated together from the same one-entry map, so this net and
            // the pin below belong together.
            string net = tp.PinNets.Values.First();     // single pin (Matches guarantees one)
            string pin = tp.PinNets.Keys.First();
            bool gnd = LayoutNets.IsGround(net);
            // Positive rails are mirrored about X so the pin faces up toward a symbol above it.
            // GND keeps native orientation with the symbol below.
            MirrorDirection flipY = gnd ? MirrorDirection.None : MirrorDirection.X;
            Vector2L pos = LayoutGrid.Snap(new Vector2L(x, laneY));
            // The flag position must use the same origin, rotation and mirror as the placed
            // symbol, or the stub would start off the pin.
            Vector2L flag = geom.PinPosition(tp, pin, pos, 0, flipY);
            // Ref des beside the flag, offset vertically by the symbol's top extent: upward
            // for GND, downward for a positive rail, snapped onto the grid.
            Box2L symbolBox = geom.SymbolBox(tp, pos, 0, MirrorDirection.None);
            // The box is taken unmirrored, so this is the symbol's top extent whatever the rail.
            // The sign is applied on the next line.
            long boxOffset = Math.Abs(symbolBox.Position.Y - pos.Y);
            long textY = gnd ? pos.Y - boxOffset : pos.Y + boxOffset;
            long refX = RefdesBesidePad;
            // Text offsets are relative to the symbol origin, so only the offset is snapped, not
            // the absolute Y.
            long refY = LayoutGrid.SnapCoord(textY - pos.Y);
            TextPlacement textPlacement = new(
                new Vector2L(refX, refY), new Vector2L(refX, refY));
            plan.Symbols.Add(new PlacedSymbol(tp, pos, 0, flipY, textPlacement, true));

            // Above and below here use screen Y, which grows downward: GND adds to Y, a rail
            // subtracts.
            if (gnd)
            {
                // Stub below the GND pin to its symbol.
                Vector2L stub = LayoutGrid.Snap(new Vector2L(flag.X, flag.Y + PowerStubLen));
                AddV(plan, flag.X, flag.Y, stub.Y);
                // The GND symbol's direction points down (+Y), away from the flag. This matches
                // BelowReach.
                plan.PowerSymbols.Add(new PlannedPowerSymbol(net, stub, new Vector2L(0, 1), 0));
            }
            else
            {
                // Stub above the pin for the positive rail.
                Vector2L stub = LayoutGrid.Snap(new Vector2L(flag.X, flag.Y - PowerStubLen));
                AddV(plan, flag.X, flag.Y, stub.Y);
                // The rail symbol's direction points up (-Y). This matches AboveReach.
                plan.PowerSymbols.Add(new PlannedPowerSymbol(net, stub, new Vector2L(0, -1), 0));
            }
            // The pitch is applied to the already-snapped X, so spacing stays constant along the
            // row.
            x = LayoutGrid.SnapCoord(x + TpPitch);
        }
        return true;
    }

    /// <summary>
    /// Exactly one pin, and its net must be a positive rail or ground. Other nets, including
    /// no-connect, reject the part.
    /// </summary>
    private static bool IsPowerTestPoint(DesignPart part) =>
        part.SemanticSymbolLibId.Equals(TestPointLibId, StringComparison.Ordinal)
        && part.PinNets.Count == 1
        && part.PinNets.Values.All(n =>
            LayoutNets.IsPositiveRail(n) || LayoutNets.IsGround(n));

    private static void AddV(SchematicLayoutPlan plan, long x, long y1, long y2)
    {
        // A zero-length run adds no wire. This happens when snapping collapses the stub.
        if (y1 != y2) plan.Wires.Add(new PlannedWire(
            new Vector2L(x, Math.Min(y1, y2)), new Vector2L(x, Math.Max(y1, y2))));
    }
}
