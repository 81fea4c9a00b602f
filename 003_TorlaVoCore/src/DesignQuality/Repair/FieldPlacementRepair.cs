/*
 * Finds a clear place for a symbol's fields during schematic repair. Obstacles.Collect gathers
 * what a moving field must avoid: other symbol bodies, all pins, texts, sheets, wires and marks,
 * leaving out the fields being moved. SlotSearch generates candidate anchors around the symbol
 * body and filters them through IsClear against the body, the sheet frame and those obstacles. It
 * then prefers an aligned spot within the move cap, else the nearest one. FieldMove measures a
 * field under a proposed orientation without altering it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Repair;

public sealed partial class FieldPlacementRepair : IScopedSchematicRepair, ISchematicRepair
{
    /// <summary>
    /// A clear spot for a field: where its anchor lands, how far its centre
    /// travelled, and the alignment it satisfies there, if any.
    /// </summary>
    private readonly record struct Slot(Vector2L Anchor, double DistanceMm, AlignTarget? Target);

    /// <summary>
    /// Searches the candidate spots around a symbol body for one where the
    /// field box is clear, preferring aligned spots within the move cap and
    /// otherwise the spot nearest the field's original centre.
    /// </summary>
    private sealed class SlotSearch(
        Vector2L anchor,
        Box2L box,
        Box2L leadBox,
        Vector2L originalCentre,
        Box2L? hitWire,
        Box2L body,
        Obstacles obstacles,
        SheetBounds? bounds,
        IReadOnlyList<AlignTarget> targets,
        Func<Vector2L, bool> order)
    {
        /// <summary>
        /// By default every box is accepted, so this check only narrows the search when a caller
        /// sets it.
        /// </summary>
        public Func<Box2L, bool> OwnedBy { get; init; } = _ => true;

        /// <summary>
        /// Returns null only when no candidate is clear. When none is within MaxMoveMm, it returns
        /// the nearest clear spot even though that breaks the cap. The out value is the nearest
        /// spot within the cap, ignoring alignment.
        /// </summary>
        public Slot? Find(out Vector2L? nearestWithinCap)
        {
            nearestWithinCap = null;
            double nearestDistance = double.MaxValue;
            Slot? closest = null;
            Slot? best = null;
            var seen = new HashSet<Vector2L>();
            // The same point can come from several generators; seen.Add keeps only its first
            // occurrence, so generation order decides ties.
            foreach (var candidate in Candidates().Where(seen.Add).Where(IsClear))
            {
                var delta = candidate - anchor;
                var centre = Centre(box) + delta;
                double dx = (centre.X - originalCentre.X) / IuPerMm;
                double dy = (centre.Y - originalCentre.Y) / IuPerMm;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                // Tracked before the cap test so a fallback exists even when every clear spot is
                // too far.
                if (closest is null || distance < closest.Value.DistanceMm)
                {
                    closest = new Slot(candidate, distance, null);
                }

                if (distance > MaxMoveMm)
                {
                    continue;
                }

                // Stays null when nothing clear lies within MaxMoveMm.
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearestWithinCap = candidate;
                }

                // Alignment is judged on the lead box moved by the same delta as the field box;
                // the first matching target in list order wins.
                var movedLead = new Box2L(leadBox.Position + delta, leadBox.Size);
                var target = targets.FirstOrDefault(t => t.Matches(movedLead));
                bool aligned = target is not null;
                bool bestAligned = best?.Target is not null;
                // An aligned spot replaces an unaligned best; an unaligned spot never replaces an
                // aligned one; between equals only a strictly shorter distance replaces, so on a
                // tie the earlier candidate stays.
                if (best is { } current
                    && (!aligned || bestAligned)
                    && (aligned != bestAligned || !(distance < current.DistanceMm)))
                {
                    continue;
                }

                best = new Slot(candidate, distance, target);
            }

            return best ?? closest;
        }

        private IEnumerable<Vector2L> Candidates()
        {
            var ring = new List<Vector2L>();
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 uses the body itself and honours hitWire; pass 1 widens the body by 12700
                // on every side and drops hitWire, giving a second, looser ring.
                var bodyBox = body.Inflate(pass * 12700L);
                ring.AddRange(FieldPlacementSearch.Candidates(anchor, box, pass == 0 ? hitWire : null, bodyBox));
            }
            ring.AddRange(HugCandidates());

            foreach (var candidate in ring)
            {
                yield return candidate;
            }

            // After the plain ring, each ring spot is shifted so its lead box meets each target,
            // then slid 1 to 8 steps either way. With two targets this adds 17 spots per ring spot
            // per target before deduplication.
            foreach (var target in targets)
            {
                foreach (var candidate in ring)
                {
                    var lead = new Box2L(leadBox.Position + (candidate - anchor), leadBox.Size);
                    var onTarget = candidate + target.Shift(lead);
                    yield return onTarget;
                    for (int k = 1; k <= 8; k++)
                    {
                        yield return onTarget + target.Slide(k);
                        yield return onTarget + target.Slide(-k);
                    }
                }
            }
        }

        /// <summary>
        /// Spots hugging each side of the symbol body at two gaps, sliding
        /// along that side in both directions.
        /// </summary>
        private IEnumerable<Vector2L> HugCandidates()
        {
            // Side positions below are computed as box corners; adding this offset turns each into
            // the matching anchor.
            var boxToAnchor = anchor - box.Position;
            // Centres the box along the body, e.g. a body at X 0 of width 20000 and a box of width
            // 4000 give midX 8000.
            long midX = body.Position.X + body.Size.X / 2 - box.Size.X / 2;
            long midY = body.Position.Y + body.Size.Y / 2 - box.Size.Y / 2;
            // Each gap yields four sides times (1 + 2 × HugSlideSteps) spots, starting at the
            // centred spot and fanning out.
            foreach (long gap in new[] { 6350L, 12700L })
            {
                (Vector2L At, Vector2L Along)[] sides =
                [
                    (new Vector2L(body.Right + gap, midY), new Vector2L(0, 6350)),
                    (new Vector2L(midX, body.Position.Y - gap - box.Size.Y), new Vector2L(6350, 0)),
                    (new Vector2L(midX, body.Bottom + gap), new Vector2L(6350, 0)),
                    (new Vector2L(body.Position.X - gap - box.Size.X, midY), new Vector2L(0, 6350)),
                ];
                foreach (var (at, along) in sides)
                {
                    yield return at + boxToAnchor;
                    for (long k = 1; k <= HugSlideSteps; k++)
                    {
                        yield return at + along * k + boxToAnchor;
                        yield return at - along * k + boxToAnchor;
                    }
                }
            }
        }

        /// <summary>
        /// The field box is moved by the candidate's offset from the anchor; the order predicate
        /// sees that offset, not the absolute point.
        /// </summary>
        public bool IsClear(Vector2L candidate)
        {
            var moved = new Box2L(box.Position + (candidate - anchor), box.Size);
            return !moved.IntersectsWith(body)
                && (bounds is null || bounds.Holds(moved))
                && obstacles.Clears(moved)
                && order(candidate - anchor)
                && OwnedBy(moved);
        }
    }

    /// <summary>
    /// The drawing frame and its title block: a field must stay inside the
    /// one and off the other.
    /// </summary>
    private sealed record SheetBounds(Box2L Frame, Box2L TitleBlock)
    {
        public bool Holds(Box2L box) =>
            AllContentWithinSheetFrameRule.IsBoxInsideFrame(box, Frame) && !box.IntersectsWith(TitleBlock);
    }

    /// <summary>
    /// A field together with the orientation it would be given, if any.
    /// </summary>
    private sealed record FieldMove(SchField Field, double? Orientation)
    {
        public Box2L DrawnBox(SchSymbol sym)
        {
            // Works on a clone so the proposed orientation never changes the real field.
            var drawn = Field.Clone();
            drawn.Orientation = Orientation ?? Field.Orientation;
            return SchematicItemOperations.ComputeFieldBounds(drawn, sym);
        }

        public bool IsDrawnHorizontal(SchSymbol sym)
        {
            var drawn = Field.Clone();
            drawn.Orientation = Orientation ?? Field.Orientation;
            // IEEERemainder folds the angle into −90..90, so 0 and 180 both give 0 and count as
            // horizontal, 270 gives −90 and does not, and 179.95 gives −0.05 and does.
            return Math.Abs(Math.IEEERemainder(
                SchematicItemOperations.ComputeFieldDrawnOrientation(drawn, sym.Orientation), 180d)) < 0.1;
        }
    }

    /// <summary>
    /// Everything on the schematic a moving field must keep clear of.
    /// </summary>
    private sealed partial class Obstacles
    {
        private long _markClearance;

        public bool Relaxed { get; set; }

        public static Obstacles Collect(SchematicRepairContext ctx, SchSymbol sym, List<SchField> moving)
        {
            // Lines and marks share the same clearance; foreign texts get a fixed 12700.
            var obstacles = new Obstacles
            {
                _lineClearance = LineClearanceIu,
                _markClearance = LineClearanceIu,
                _foreignTextClearance = 12700L,
            };
            var schematic = ctx.Schematic;

            foreach (var other in schematic.Symbols)
            {
                var bodyBox = ctx.Geometry.SymbolGraphicalBodyBox(other);
                // The repaired symbol's own body is left out because IsClear tests it separately;
                // zero-size bodies are skipped.
                if (!ReferenceEquals(other, sym) && bodyBox.Size != Vector2L.Zero)
                {
                    obstacles._solids.Add(bodyBox);
                }

                foreach (var pin in ctx.Geometry.Pins(other))
                {
                    // Each pin of every symbol, the repaired one included, blocks a 12700 square
                    // centred on the pin.
                    obstacles._solids.Add(new Box2L(pin.World - new Vector2L(6350, 6350), new Vector2L(12700, 12700)));
                }

                foreach (var text in SchematicGeometry.NamedTextBoxes(other))
                {
                    bool own = ReferenceEquals(other, sym);
                    // On the repaired symbol, a text is skipped only when a moving field has the
                    // same name (ordinal match), so its fixed texts still block.
                    if (!own || !moving.Exists(f => string.Equals(text.FieldName, f.Name, StringComparison.Ordinal)))
                    {
                        obstacles.AddText(ctx, other, text.Box, own);
                    }
                }
            }

            obstacles._solids.AddRange(schematic.Sheets.Select(s => new Box2L(s.Position, s.Size)));

            IEnumerable<SchematicItem> texts =
            [
                .. schematic.Labels,
                .. schematic.GlobalLabels,
                .. schematic.HierarchicalLabels,
                .. schematic.Texts,
            ];
            obstacles._foreignTexts.AddRange(texts.SelectMany(SchematicGeometry.TextBoxes));
            // Zero-length wires are dropped and add no box.
            obstacles._wires.AddRange(schematic.Wires.Where(w => w.Start != w.End).Select(WireBox));
            // Pin ink is gathered relative to the repaired symbol's own body box.
            obstacles.AddPinInk(ctx, ctx.Geometry.SymbolGraphicalBodyBox(sym));
            obstacles.AddMarks(schematic);
            return obstacles;
        }
    }
}
