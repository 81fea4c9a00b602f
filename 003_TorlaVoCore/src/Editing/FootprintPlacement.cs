using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Editing;

/// <summary>
/// Keeps a footprint's pads, graphics, texts and zones (held in board coordinates) in step with
/// its position, orientation and side.
/// </summary>
public static class FootprintPlacement
{
    /// <summary>Moves every board-coordinate point of the footprint from its old pose to the new one.</summary>
    internal static void Place(Footprint fp, Vector2L position, Angle orientation)
    {
        SyncChildGeometry(fp, fp.Position, fp.Orientation, position, orientation);
        fp.Position = position;
        fp.Orientation = orientation;
    }

    /// <summary>
    /// Moves the children of a footprint whose Position/Orientation were just set from
    /// <paramref name="previousPosition"/>/<paramref name="previousOrientation"/> to its current pose.
    /// </summary>
    public static void SyncChildGeometry(Footprint fp, Vector2L previousPosition, Angle previousOrientation) =>
        SyncChildGeometry(fp, previousPosition, previousOrientation, fp.Position, fp.Orientation);

    /// <summary>Places the children of a footprint read from a library (drawn about the origin) at its current pose.</summary>
    public static void SyncChildGeometry(Footprint fp) => SyncChildGeometry(fp, Vector2L.Zero, Angle.Zero);

    static void SyncChildGeometry(Footprint fp, Vector2L from, Angle fromOrientation, Vector2L to, Angle toOrientation)
    {
        var turn = toOrientation.Degrees - fromOrientation.Degrees;
        Map(fp, p => to + Vector2L.Rotate(p - from, turn), turn);
    }

    /// <summary>A pad's position relative to its footprint, undoing the footprint's rotation.</summary>
    public static Vector2L LocalPosition(Pad pad, Footprint fp) =>
        Vector2L.Rotate(pad.AbsolutePosition - fp.Position, -fp.Orientation.Degrees);

    /// <summary>Flips the footprint onto <paramref name="side"/> unless it is already there.</summary>
    public static void FlipToSide(Footprint fp, BoardSide side)
    {
        if (fp.Side != side) Flip(fp);
    }

    /// <summary>
    /// Makes the zones a library footprint brought along its own on this board: fresh ids, and no
    /// fill from the library (fills are computed where the footprint is placed).
    /// </summary>
    public static void AdoptLibraryZonesForBoard(Footprint fp)
    {
        foreach (var zone in fp.Zones)
        {
            zone.Id = Guid.NewGuid();
            zone.FilledPolygons.Clear();
        }
    }

    internal static void Flip(Footprint fp)
    {
        var x2 = 2 * fp.Position.X;
        Map(fp, p => new Vector2L(x2 - p.X, p.Y), 0);
        foreach (var pad in fp.Pads)
        {
            pad.Orientation = new Angle(-pad.Orientation.Degrees);
            pad.Layer = FlipLayer(pad.Layer);
            pad.Padstack.Layers = LayerSet.Of(pad.Padstack.Layers.Select(FlipLayer).ToArray());
            var copper = pad.Padstack.CopperLayers.ToList();
            pad.Padstack.CopperLayers.Clear();
            foreach (var (layer, props) in copper) pad.Padstack.CopperLayers[FlipLayer(layer)] = props;
            (pad.Padstack.FrontMask, pad.Padstack.BackMask) = (pad.Padstack.BackMask, pad.Padstack.FrontMask);
            pad.OriginalLayerStrings.Clear();
        }
        foreach (var item in fp.Graphics.OfType<LayeredBoardItem>().Concat(fp.PropertyTexts))
        {
            item.Layer = FlipLayer(item.Layer);
            if (item is PcbText text)
            {
                text.Orientation = new Angle(-text.Orientation.Degrees);
                text.IsMirrored = !text.IsMirrored;
            }
        }
        foreach (var zone in fp.Zones) zone.Layers = LayerSet.Of(zone.Layers.Select(FlipLayer).ToArray());
        fp.Orientation = new Angle(-fp.Orientation.Degrees).Normalize();
        fp.Side = fp.Side == BoardSide.Front ? BoardSide.Back : BoardSide.Front;
    }

    static void Map(Footprint fp, Func<Vector2L, Vector2L> map, double turn)
    {
        foreach (var pad in fp.Pads) pad.AbsolutePosition = map(pad.AbsolutePosition);
        foreach (var item in fp.Graphics.Concat(fp.PropertyTexts))
        {
            switch (item)
            {
                case Shape s:
                    s.AbsoluteStart = map(s.AbsoluteStart);
                    s.AbsoluteEnd = map(s.AbsoluteEnd);
                    s.AbsoluteMid = map(s.AbsoluteMid);
                    s.AbsoluteCenter = map(s.AbsoluteCenter);
                    s.AbsoluteBezierControl1 = map(s.AbsoluteBezierControl1);
                    s.AbsoluteBezierControl2 = map(s.AbsoluteBezierControl2);
                    s.AbsolutePolyPoints = s.AbsolutePolyPoints.Select(map).ToList();
                    break;
                case PcbText t:
                    t.AbsolutePosition = map(t.AbsolutePosition);
                    t.Orientation = new Angle(t.Orientation.Degrees + turn);
                    break;
                case PcbTextBox b:
                    b.AbsoluteStart = map(b.AbsoluteStart);
                    b.AbsoluteEnd = map(b.AbsoluteEnd);
                    break;
                case PcbBarcode c:
                    c.AbsolutePosition = map(c.AbsolutePosition);
                    break;
                case Dimension d:
                    d.AbsolutePoints = d.AbsolutePoints.Select(map).ToList();
                    break;
            }
        }
        foreach (var zone in fp.Zones)
        {
            zone.Outlines = zone.Outlines.Select(o => o.Select(map).ToList()).ToList();
            foreach (var layer in zone.FilledPolygons.Keys.ToList())
                zone.FilledPolygons[layer] = zone.FilledPolygons[layer].Select(o => o.Select(map).ToList()).ToList();
        }
    }

    /// <summary>The layer on the other side: F.x ↔ B.x; copper inner layers and user layers stay.</summary>
    static LayerId FlipLayer(LayerId layer) => layer switch
    {
        LayerId.FCu => LayerId.BCu,
        LayerId.BCu => LayerId.FCu,
        LayerId.FMask => LayerId.BMask,
        LayerId.BMask => LayerId.FMask,
        LayerId.FSilkS => LayerId.BSilkS,
        LayerId.BSilkS => LayerId.FSilkS,
        LayerId.FAdhes => LayerId.BAdhes,
        LayerId.BAdhes => LayerId.FAdhes,
        LayerId.FPaste => LayerId.BPaste,
        LayerId.BPaste => LayerId.FPaste,
        LayerId.FCrtYd => LayerId.BCrtYd,
        LayerId.BCrtYd => LayerId.FCrtYd,
        LayerId.FFab => LayerId.BFab,
        LayerId.BFab => LayerId.FFab,
        _ => layer,
    };
}
