using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.Drc;

/// <summary>
/// One stroke of a pad's solder mask opening: the segment <see cref="Start"/>–<see cref="End"/>
/// grown by <see cref="HalfWidth"/> (a disc when the two ends are one point), on the front mask
/// when <see cref="IsFront"/>, else on the back mask.
/// </summary>
public sealed record SolderMaskAperture(Footprint Footprint, Pad Pad, bool IsFront, Vector2L Start, Vector2L End, long HalfWidth);

/// <summary>The solder mask openings of a board's pads, as strokes.</summary>
public static class SolderMaskApertureGeometry
{
    /// <summary>
    /// Every pad's opening on each mask layer it names: its copper shape on that side grown by the
    /// pad's mask margin of that side (KiCad's solder mask expansion; none when unset), turned with
    /// the footprint and pad and moved by the shape's offset. A round opening is one disc, an oval
    /// one stroke along its long axis; any other shape is the stroke along its long axis as wide as
    /// its short side, plus its four edges, which hold its corners.
    /// </summary>
    public static IEnumerable<SolderMaskAperture> Collect(Board board)
    {
        foreach (var footprint in board.Footprints)
        {
            foreach (var pad in footprint.Pads)
            {
                var layers = pad.Padstack.Layers.IsEmpty ? LayerSet.Of(pad.Layer) : pad.Padstack.Layers;
                foreach (var front in new[] { true, false })
                {
                    if (!layers.Contains(front ? LayerId.FMask : LayerId.BMask)) continue;
                    var props = pad.Padstack.GetCopperProps(front ? LayerId.FCu : LayerId.BCu)
                        ?? pad.Padstack.GetPrimaryCopperProps();
                    var shape = props?.Shape ?? new ShapeProps();
                    var size = shape.Size;
                    // A hole with no copper of its size still opens the mask over the hole.
                    if (props is null || pad.Attribute == PadMountType.Npth && pad.Padstack.Drill.Size.X > size.X)
                    {
                        size = pad.Padstack.Drill.Size;
                        shape = new ShapeProps { Shape = size.X == size.Y ? PadShape.Circle : PadShape.Oval, Size = size };
                    }
                    long margin = (front ? pad.Padstack.FrontMask : pad.Padstack.BackMask).SolderMaskMargin ?? 0;
                    long w = Math.Max(0, size.X + 2 * margin), h = Math.Max(0, size.Y + 2 * margin);
                    if (w == 0 && h == 0) continue;
                    var angle = footprint.Orientation.Degrees + pad.Orientation.Degrees;
                    var centre = pad.AbsolutePosition + Vector2L.Rotate(shape.Offset, angle);
                    Vector2L Place(long x, long y) => centre + Vector2L.Rotate(new Vector2L(x, y), angle);

                    if (shape.Shape == PadShape.Circle)
                    {
                        yield return new(footprint, pad, front, centre, centre, Math.Max(w, h) / 2);
                        continue;
                    }
                    // The long axis: a stroke as wide as the short side between the ends' centres.
                    long reach = Math.Abs(w - h) / 2;
                    var (a, b) = w >= h ? (Place(-reach, 0), Place(reach, 0)) : (Place(0, -reach), Place(0, reach));
                    yield return new(footprint, pad, front, a, b, Math.Min(w, h) / 2);
                    if (shape.Shape == PadShape.Oval) continue;
                    Vector2L[] corners = [Place(-w / 2, -h / 2), Place(w / 2, -h / 2), Place(w / 2, h / 2), Place(-w / 2, h / 2)];
                    for (int i = 0; i < corners.Length; i++)
                        yield return new(footprint, pad, front, corners[i], corners[(i + 1) % corners.Length], 0);
                }
            }
        }
    }
}
