using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.AI.Ir.Placement;
using TorlaVo.Core;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Change;

public sealed partial class LocalAdditionComposer : IChangeComposer
{
    private sealed partial class Composition
    {
        // -- decisions ------------------------------------------------------------

        /// <summary>The point a new part hangs from: the centroid of the drawn ends its admitted edge
        /// reaches, else the first other end of its connections that is drawn or already placed,
        /// else the centre of the scope's region, else the sheet centre.</summary>
        private Vector2L AnchorOf(NewPart part)
        {
            // Admitted structure first: a part hangs from the drawn owner its edge enters.
            var structure = _graph.Admitted.FirstOrDefault(e => e.Edge.Member == part.Reference);
            var owners = structure is null ? null : OwnerTargets(structure);
            if (owners is { Count: > 0 })
            {
                // Every drawn end the new part reaches is centred into one anchor.
                return new Vector2L((long)owners.Average(t => t.Item1.X), (long)owners.Average(t => t.Item1.Y));
            }
            foreach (var connection in _batch.Connections)
            {
                var other = EndsOf(connection, part.Reference).OtherEnd;
                // A connection to a new part only counts as an anchor once that part is placed,
                // because TerminalWorld reads its pin position from _placed. Connections to drawn
                // parts always count.
                if (other is not null && (!other.IsNew || _placed.ContainsKey(other.Reference!)))
                    return TerminalWorld(other);
            }
            if (_scope.Region is { } region)
                return region.Position + new Vector2L(region.Size.X / 2, region.Size.Y / 2);
            var (width, height) = Frame();
            return new Vector2L(width / 2, height / 2);
        }

        /// <summary>True when <paramref name="box"/> lies inside the frame margin (unless the scope
        /// is everything), inside the declared region, and clear of every obstacle except those the
        /// caller relaxes.</summary>
        private bool Fits(Box2L box, List<Box2L> except)
        {
            var (width, height) = Frame();
            // The frame margin is skipped when the scope is everything, but a declared region is
            // still enforced after this check.
            if (!_scope.Everything
                && (box.Position.X < FrameMargin
                    || box.Position.Y < FrameMargin
                    || box.Position.X + box.Size.X > width - FrameMargin
                    || box.Position.Y + box.Size.Y > height - FrameMargin))
                return false;
            if (_scope.Region is { } region && !Contains(region, box))
                return false;
            // The obstacles in except are ones the caller allows the box to touch, such as the
            // anchor's own part. Edges that only touch count as intersecting, because the
            // comparisons are inclusive.
            return !_obstacles.Any(o => !except.Contains(o) && Intersects(o, box));
        }

        /// <summary>The sheet's frame size from its paper setting, A4 when none is set.</summary>
        private (long Width, long Height) Frame()
        {
            var page = new PageSettings
            {
                PaperSize = string.IsNullOrEmpty(_sheet.Paper) ? "A4" : _sheet.Paper!,
                IsPortrait = _sheet.IsPortraitPaper,
            };
            // Millimetres are turned into internal units at 10000 per mm, so an A4 landscape frame
            // of 297 x 210 mm becomes 2_970_000 x 2_100_000.
            return ((long)(page.WidthMm * 10000), (long)(page.HeightMm * 10000));
        }

        /// <summary>A part's reach with its text: above, the reference and value text widen the
        /// symbol box and raise it; otherwise the text extends the box to the right.</summary>
        private Box2L Reach(DesignPart part, Vector2L at, double orientation, bool above)
        {
            var box = _projection.Geometry.SymbolBox(part, at, orientation, MirrorDirection.None);
            var text = Math.Max(TextWidth(part.RefDes), TextWidth(part.Value));
            // For text above, the box is raised by 50_800 to hold both stacked fields and is as
            // wide as the widest of the body and the text, kept centred on the body. For text to
            // the right, the box is widened by the text plus a 25_400 gap.
            return above
                ? new Box2L(new Vector2L(box.Position.X + box.Size.X / 2 - Math.Max(box.Size.X, text) / 2, box.Position.Y - 50_800), new Vector2L(Math.Max(box.Size.X, text), box.Size.Y + 50_800))
                : new Box2L(box.Position, new Vector2L(box.Size.X + text + 25_400, box.Size.Y));
        }

        /// <summary>Gives a part's two text fields their offsets: stacked above the body, or to
        /// the right of it.</summary>
        private TextPlacement TextFor(DesignPart part, Vector2L at, double orientation, bool above)
        {
            var box = _projection.Geometry.SymbolBox(part, at, orientation, MirrorDirection.None);
            if (above)
            {
                var x = box.Position.X + box.Size.X / 2 - at.X;
                var yTop = box.Position.Y - at.Y;
                // Both offsets are relative to the anchor. The two fields sit 38_100 and 12_700
                // above the top of the body, 25_400 apart, which matches the 50_800 that Reach
                // adds for this case.
                return new TextPlacement(new Vector2L(x, yTop - 38_100), new Vector2L(x, yTop - 12_700));
            }
            // The fields start 12_700 right of the body and sit 12_700 above and below its
            // vertical centre.
            var rX = box.Position.X + box.Size.X - at.X + 12_700;
            var rY = box.Position.Y + box.Size.Y / 2 - at.Y;
            return new TextPlacement(new Vector2L(rX, rY - 12_700), new Vector2L(rX, rY + 12_700));
        }

        /// <summary>Where a drawn pin lies: the terminal's own new-part pin if this batch placed it,
        /// else the library pin's position on its symbol instance.</summary>
        private Vector2L TerminalWorld(TerminalRef terminal)
        {
            if (terminal.IsNew)
            {
                // This throws when the new part is not yet in _placed, so callers must place the
                // owner first. AnchorOf makes that check.
                var owner = _placed[terminal.Reference!];
                return _projection.Geometry.PinPosition(owner.Part, terminal.PinNumber!,
                    owner.Position, owner.Orientation, owner.Mirror);
            }
            var symbol = (SchSymbol)_snapshot.Items[terminal.SymbolId!.Value];
            // A drawn pin whose geometry cannot be resolved stops the whole composition rather
            // than guessing a position.
            if (!DocumentPinGeometry.TryPin(_sheet, symbol, terminal.PinNumber!, out var pin))
                throw new ChangeComposeRefusedException(UnableReason.UnresolvedGeometry,
                    $"{terminal.Reference}.{terminal.PinNumber}");
            return pin.World;
        }

        /// <summary>The direction away from a placed part's body through the given pin.</summary>
        private Vector2L Outward(string reference, Vector2L pin)
        {
            var placed = _placed[reference];
            var box = _projection.Geometry.SymbolBox(placed.Part, placed.Position, placed.Orientation, placed.Mirror);
            var dx = pin.X - (box.Position.X + box.Size.X / 2);
            var dy = pin.Y - (box.Position.Y + box.Size.Y / 2);
            // Ties go to horizontal, so a pin on the box diagonal counts as facing sideways. A pin
            // at the exact centre gives a zero vector.
            var horizontal = Math.Abs(dx) >= Math.Abs(dy);
            return horizontal ? new Vector2L(Math.Sign(dx), 0) : new Vector2L(0, Math.Sign(dy));
        }

        /// <summary>The horizontal centre of a placed part's body.</summary>
        private long BodyCentreX(string reference)
        {
            var placed = _placed[reference];
            var box = _projection.Geometry.SymbolBox(placed.Part, placed.Position, placed.Orientation, placed.Mirror);
            return box.Position.X + box.Size.X / 2;
        }

        /// <summary>The power symbol rotation for a pin facing <paramref name="outward"/>: ground
        /// symbols face along +Y, supply symbols along -Y.</summary>
        private static double PowerOrientation(string net, Vector2L outward)
        {
            // Ground nets are recognised by name.
            var ground = net.Contains("GND", StringComparison.OrdinalIgnoreCase)
                || net.Contains("VSS", StringComparison.OrdinalIgnoreCase);
            var groundAxis = new Vector2L(0, 1);
            var supplyAxis = new Vector2L(0, -1);
            var faceValueAway = ground ? groundAxis : supplyAxis;
            // The symbol is drawn facing its axis at rotation 0, so a pin that already points that
            // way needs no turn, and a pin that points the opposite way needs a half turn.
            if (outward == faceValueAway)
                return 0;
            if (outward == new Vector2L(-faceValueAway.X, -faceValueAway.Y))
                return 180;
            // Perpendicular to the axis: the side depends on the direction and on ground or supply.
            return (outward.X > 0) == ground ? 90 : 270;
        }

        /// <summary>The rotation and justification for a label run away from a pin
        /// along <paramref name="outward"/>.</summary>
        private static (double Orientation, TextJustifyH Justify) LabelOrientation(Vector2L outward)
        {
            if (outward.X > 0) return (0, TextJustifyH.Left);
            if (outward.X < 0) return (180, TextJustifyH.Right);
            return outward.Y < 0 ? (90, TextJustifyH.Left) : (270, TextJustifyH.Right);
        }

        /// <summary>
        /// This returns (null, null) when neither end is the new part with this reference. Callers
        /// must treat a null OtherEnd as "not this part's connection".
        /// </summary>
        private static (TerminalRef? NewEnd, TerminalRef? OtherEnd) EndsOf(Connection connection, string reference)
        {
            if (connection.Terminal.IsNew && connection.Terminal.Reference == reference)
                return (connection.Terminal, connection.Other);
            if (connection.Other is { IsNew: true } other && other.Reference == reference)
                return (other, connection.Terminal);
            return (null, null);
        }

        // -- pure geometry helpers --------------------------------------------------

        private static Vector2L Snap(Vector2L p)
            => new((long)Math.Round(p.X / 25_400d) * 25_400,
                (long)Math.Round(p.Y / 25_400d) * 25_400);

        /// <summary>
        /// Every character is given the same width, and an empty string still counts as one
        /// character, so a missing value still reserves space.
        /// </summary>
        private static long TextWidth(string text)
            => Math.Max(1, text.Length) * CharWidth;

        /// <summary>The box a text run of <paramref name="length"/> occupies, starting at its anchor
        /// and running in the direction of its orientation.</summary>
        private static Box2L TextRun(Vector2L anchor, double orientation, long length)
            => ((int)Math.Round(((orientation % 360 + 360) % 360) / 90) % 4) switch
            {
                1 => new Box2L(new Vector2L(anchor.X - 12_700, anchor.Y - length), new Vector2L(25_400, length)),
                2 => new Box2L(new Vector2L(anchor.X - length, anchor.Y - 12_700), new Vector2L(length, 25_400)),
                3 => new Box2L(new Vector2L(anchor.X - 12_700, anchor.Y), new Vector2L(25_400, length)),
                _ => new Box2L(new Vector2L(anchor.X, anchor.Y - 12_700), new Vector2L(length, 25_400)),
            };

        private static Box2L Around(Vector2L p, long half)
            => new(new Vector2L(p.X - half, p.Y - half), new Vector2L(2 * half, 2 * half));

        /// <summary>A power symbol's extent along <paramref name="direction"/> (away from the anchor),
        /// for overlap purposes: it starts a marker's length from the anchor and is centred across it.</summary>
        private static Box2L PowerBox(Vector2L at, Vector2L direction, long text)
        {
            // The symbol is at least 25_400 to each side of the anchor, and wider when half of its
            // text is longer. With text 80_000, reach is 40_000 and the box is 80_000 wide.
            var reach = Math.Max(25_400L, text / 2);
            const long markerEnd = 6_350, depth = 76_200;
            if (direction.X > 0)
                return new Box2L(new Vector2L(at.X + markerEnd, at.Y - reach), new Vector2L(depth - markerEnd, 2 * reach));
            if (direction.X < 0)
                return new Box2L(new Vector2L(at.X - depth, at.Y - reach), new Vector2L(depth - markerEnd, 2 * reach));
            if (direction.Y < 0)
                return new Box2L(new Vector2L(at.X - reach, at.Y - depth), new Vector2L(2 * reach, depth - markerEnd));
            return new Box2L(new Vector2L(at.X - reach, at.Y + markerEnd), new Vector2L(2 * reach, depth - markerEnd));
        }

        private static Box2L FieldBox(Vector2L at, double orientation, long width)
            => ((int)Math.Round((orientation % 180 + 180) % 180 / 90) % 2 == 1)
                ? new Box2L(new Vector2L(at.X - 12_700, at.Y - width / 2), new Vector2L(25_400, width))
                : new Box2L(new Vector2L(at.X - width / 2, at.Y - 12_700), new Vector2L(width, 25_400));

        /// <summary>
        /// The size is clamped at zero, so deflating a small box gives a degenerate box rather than
        /// a negative one.
        /// </summary>
        private static Box2L Deflate(Box2L box, long by)
            => new(new Vector2L(box.Position.X + by, box.Position.Y + by),
                new Vector2L(Math.Max(0, box.Size.X - 2 * by), Math.Max(0, box.Size.Y - 2 * by)));

        private static Box2L Segment(Vector2L a, Vector2L b)
            => Normalized(a, b);

        private static Box2L Normalized(Vector2L a, Vector2L b)
            => new(new Vector2L(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
                new Vector2L(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y)));

        private static Box2L Inflate(Box2L box, long by)
            => new(new Vector2L(box.Position.X - by, box.Position.Y - by),
                new Vector2L(box.Size.X + 2 * by, box.Size.Y + 2 * by));

        private static bool Intersects(Box2L a, Box2L b)
            => a.Position.X <= b.Position.X + b.Size.X && b.Position.X <= a.Position.X + a.Size.X
            && a.Position.Y <= b.Position.Y + b.Size.Y && b.Position.Y <= a.Position.Y + a.Size.Y;

        private static bool Contains(Box2L outer, Box2L inner)
            => inner.Position.X >= outer.Position.X && inner.Position.Y >= outer.Position.Y
            && inner.Position.X + inner.Size.X <= outer.Position.X + outer.Size.X
            && inner.Position.Y + inner.Size.Y <= outer.Position.Y + outer.Size.Y;

        private static void Truncate<T>(List<T> list, int count)
        {
            // A list already at or below count is left as it is.
            if (list.Count > count)
                list.RemoveRange(count, list.Count - count);
        }
    }
}
