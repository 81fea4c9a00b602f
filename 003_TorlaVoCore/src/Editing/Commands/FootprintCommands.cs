using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Editing.Commands;

/// <summary>
/// Places a footprint at a new position and orientation, carrying its pads, graphics, texts and
/// zones with it (they are held in board coordinates). Undo returns it to the old pose.
/// </summary>
public sealed class MoveFootprintCommand(Footprint footprint, Vector2L position, Angle orientation, string description) : IEditCommand
{
    Vector2L _oldPosition;
    Angle _oldOrientation;

    public string Description { get; } = description;

    public void Execute()
    {
        _oldPosition = footprint.Position;
        _oldOrientation = footprint.Orientation;
        FootprintTransform.Place(footprint, position, orientation);
    }

    public void Undo() => FootprintTransform.Place(footprint, _oldPosition, _oldOrientation);
}

/// <summary>
/// Moves a footprint to the other board side: mirrored left-right about its position, angle
/// negated, every front layer swapped with its back layer. Flipping twice restores it.
/// </summary>
public sealed class FlipFootprintCommand(Footprint footprint) : IEditCommand
{
    public string Description { get; } = $"Flip {footprint.Reference}";

    public void Execute() => FootprintTransform.Flip(footprint);

    public void Undo() => FootprintTransform.Flip(footprint);
}

internal static class FootprintTransform
{
    /// <summary>Moves every board-coordinate point of the footprint from its old pose to the new one.</summary>
    public static void Place(Footprint fp, Vector2L position, Angle orientation)
    {
        var oldPosition = fp.Position;
        var turn = orientation.Degrees - fp.Orientation.Degrees;
        Map(fp, p => position + Vector2L.Rotate(p - oldPosition, turn), turn);
        fp.Position = position;
        fp.Orientation = orientation;
    }

    public static void Flip(Footprint fp)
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
    public static LayerId FlipLayer(LayerId layer) => layer switch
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
