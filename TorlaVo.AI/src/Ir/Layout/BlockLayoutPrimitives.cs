using TorlaVo.AI.Ir.Reasoners;
using TorlaVo.Core.Components;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Bounding-box-aware placement for the block router: vertical two-pin parts on a
/// column, horizontal series parts on a line, and signal-pin net labels dropped at
/// their outward orientation on a grid stub. All orientation is derived from the
/// part's actual pin positions; footprints are read from the Symbol Resolution Layer
/// via <see cref="IPinGeometry"/>.
/// </summary>
public static class BlockLayoutPrimitives
{
    /// <summary>Coordinate grid step.</summary>
    public const long Grid = 25400;

    /// <summary>Shunt column pitch (six grid steps).</summary>
    public const long ShuntPitch = 152400;

    /// <summary>True for a two-pin part with one pin on <paramref name="net"/>.</summary>
    public static bool TwoPinTouches(DesignPart part, string net)
        => part.PinNets.Count == 2
            && part.PinNets.Values.Any(n => n.Equals(net, StringComparison.Ordinal));

    /// <summary>Pin key of the part's pin on <paramref name="net"/> (the "top"),
    /// deterministic when both ends share the net (RC delay: pick one rung).</summary>
    public static string TopKey(DesignPart part, string net)
        => part.PinNets.First(kv => kv.Value.Equals(net, StringComparison.Ordinal)).Key;

    /// <summary>Pin key of the part's pin NOT on <paramref name="net"/> (the "other" end).</summary>
    public static string OtherKey(DesignPart part, string net)
        => part.PinNets.First(kv => !kv.Value.Equals(net, StringComparison.Ordinal)).Key;

    /// <summary>True for a two-pin diode/LED (its two "pins" are anode/cathode and
    /// are not electrically symmetric, so they must never be swapped).</summary>
    public static bool IsDiode(DesignPart part)
        => part.PinNets.Count == 2
            && part.SemanticSymbolLibId.Contains(":D", StringComparison.Ordinal);

    /// <summary>
    /// Places a vertical two-pin part on the column: "top" key above "bottom" key,
    /// top at (<paramref name="colX"/>, <paramref name="topY"/>). The orientation
    /// is found by querying the Symbol Resolution Layer via
    /// <see cref="IPinGeometry.PinPosition"/> for every candidate mapping (0/90/270,
    /// plain/mirrored) and taking the first where both pins share X with top above
    /// bottom. Falls back to 0/normal when no candidate fits.
    /// </summary>
    public static (Vector2L Top, Vector2L Bottom) PlaceVerticalTwoPin(
        SchematicLayoutPlan plan, IPinGeometry geom,
        DesignPart part, long colX, string topKey, string botKey, long topY)
    {
        // Normal before mirrored at equal rotation.
        var candidates = new (double Rotation, MirrorDirection Mirror)[]
        {
            (0, MirrorDirection.None), (0, MirrorDirection.Y),
            (90, MirrorDirection.None), (90, MirrorDirection.X),
            (270, MirrorDirection.None), (270, MirrorDirection.X),
        };
        // These defaults stand when no candidate puts the pins on one column with top above
        // bottom.
        double rotation = 0;
        var mirror = MirrorDirection.None;
        foreach (var c in candidates)
        {
            var top = geom.PinPosition(part, topKey, new(0, 0), c.Rotation, c.Mirror);
            var bot = geom.PinPosition(part, botKey, new(0, 0), c.Rotation, c.Mirror);
            // A smaller Y counts as "above". The first hit in candidate order wins, so normal
            // beats mirrored at the same rotation.
            if (top.X == bot.X && top.Y < bot.Y)
            {
                rotation = c.Rotation;
                mirror = c.Mirror;
                break;
            }
        }
        // The top pin's offset from the origin is subtracted so the top pin lands on colX/topY
        // before snapping.
        var offset = geom.PinPosition(part, topKey, new(0, 0), rotation, mirror);
        // Snapping can move the origin off the exact column or height when the pin offset is not
        // grid-aligned. The pin positions are therefore recomputed from the snapped origin rather
        // than assumed.
        var snapped = LayoutGrid.Snap(new Vector2L(colX, topY - offset.Y));
        var top2 = geom.PinPosition(part, topKey, snapped, rotation, mirror);
        var bot2 = geom.PinPosition(part, botKey, snapped, rotation, mirror);
        plan.Symbols.Add(new PlacedSymbol(part, snapped, rotation, mirror,
            new TextPlacement(new Vector2L(Grid * 2, -Grid), new Vector2L(Grid * 2, Grid)), false));
        return (top2, bot2);
    }

    /// <summary>
    /// Places a horizontal series two-pin on <paramref name="lineY"/> at
    /// <paramref name="cursorX"/>: rotation oriented so <paramref name="leftNet"/>
    /// exits west. Advances the cursor past the part's true bounding box; returns
    /// (left pin, right pin). Footprint size is read from the SRL
    /// (<see cref="IPinGeometry.SymbolBox"/>).
    /// </summary>
    public static (Vector2L Left, Vector2L Right) PlaceHorizontalSeries(
        SchematicLayoutPlan plan, IPinGeometry geom,
        DesignPart part, ref long cursorX, long lineY, string leftNet)
    {
        // First throws if no pin is on leftNet. OtherKey throws if both pins are on leftNet, so
        // callers must pass a true series part.
        var leftKey = TopKey(part, leftNet);
        var rightKey = OtherKey(part, leftNet);

        // Rotation 90 unless it puts the left pin east of the right pin; then 270.
        double rotation = 90;
        var atIdentity = geom.PinPosition(part, leftKey, new(0, 0), rotation, MirrorDirection.None);
        var rightAtIdentity = geom.PinPosition(part, rightKey, new(0, 0), rotation, MirrorDirection.None);
        // Equal X keeps rotation 90; only a strictly east left pin flips to 270.
        if (atIdentity.X > rightAtIdentity.X) rotation = 270;

        // The origin is shifted so the left pin sits at cursorX on lineY, then snapped. The pins
        // are read back from the snapped origin.
        var origin = LayoutGrid.Snap(
            new Vector2L(cursorX - geom.PinPosition(part, leftKey, new(0, 0), rotation).X, lineY
                              - geom.PinPosition(part, leftKey, new(0, 0), rotation).Y));
        var left = geom.PinPosition(part, leftKey, origin, rotation);
        var right = geom.PinPosition(part, rightKey, origin, rotation);

        // The box is taken at the final origin and rotation, so the cursor advance reflects the
        // real footprint.
        var box = geom.SymbolBox(part, origin, rotation);

        plan.Symbols.Add(new PlacedSymbol(
            part, origin, rotation, MirrorDirection.None,
            new TextPlacement(new Vector2L(0, -Grid * 2), new Vector2L(0, Grid * 2)),
            false));

        // The gap is three grid steps (76200) past the box's right edge, snapped, leaving room for
        // the next part's label text.
        cursorX = LayoutGrid.SnapCoord(box.Right + Grid * 3); // clear label text
        return (left, right);
    }

    /// <summary>
    /// Drops one <see cref="PlannedLabel"/> per pin whose net passes
    /// <paramref name="netFilter"/>, placed along the pin's outward direction at
    /// <paramref name="stubLen"/> from the pin (or the length from
    /// <paramref name="stubLenOverride"/> where it gives one). Fills
    /// <paramref name="nodeByNet"/> with the net->label-anchor map so the caller's
    /// bundling can start at the labels, and <paramref name="pinByNet"/> with the
    /// net->pin map.
    /// </summary>
    public static void LabelSignalPinsAtStub(
        SchematicLayoutPlan plan, IPinGeometry geom, DesignPart part, Vector2L origin, Box2L box,
        Func<string, bool> netFilter, long stubLen,
        Dictionary<string, Vector2L>? nodeByNet = null,
        Func<string, long?>? stubLenOverride = null,
        Dictionary<string, Vector2L>? pinByNet = null)
    {
        // Ordinal key order makes label and wire output deterministic.
        foreach (var (pinKey, net) in part.PinNets
                     .Where(kv => netFilter(kv.Value))
                     .OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var pin = geom.PinPosition(part, pinKey, origin);
            var dir = BlockNetRouter.Classify(box, pin).Outward;
            // A null from the override falls back to stubLen for that net.
            var len = stubLenOverride?.Invoke(net) ?? stubLen;
            // If several pins share a net, the later key in ordinal order overwrites the earlier
            // one here and in nodeByNet.
            if (pinByNet is not null) pinByNet[net] = pin;
            Vector2L anchor;
            TextJustifyH just;
            if (dir.X != 0)
            {
                // Horizontal stub, grid-aligned end so its endpoint is a trace vertex.
                var end = LayoutGrid.Snap(new Vector2L(pin.X + dir.X * len, pin.Y));
                // Snapping can bring the end back onto the pin; no zero-length wire is added then,
                // and the label sits on the pin itself.
                if (pin.X != end.X)
                    plan.Wires.Add(new PlannedWire(new Vector2L(pin.X, pin.Y), new Vector2L(end.X, pin.Y)));
                anchor = end;
                just = dir.X > 0 ? TextJustifyH.Left : TextJustifyH.Right; // text leaves the part
            }
            else
            {
                var end = LayoutGrid.Snap(new Vector2L(pin.X, pin.Y + dir.Y * len));
                if (pin.Y != end.Y)
                    plan.Wires.Add(new PlannedWire(new Vector2L(pin.X, pin.Y), new Vector2L(pin.X, end.Y)));
                anchor = end;
                // Vertical stubs are always left-justified, because the text runs sideways and
                // does not cross the stub.
                just = TextJustifyH.Left;
            }
            plan.Labels.Add(new PlannedLabel(
                net, anchor,
                Orientation: 0, JustifyH: just, JustifyV: TextJustifyV.Bottom));
            if (nodeByNet is not null) nodeByNet[net] = anchor;
        }
    }
}
