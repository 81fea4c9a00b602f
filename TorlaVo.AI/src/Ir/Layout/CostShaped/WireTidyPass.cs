/*
 * Tidies a set of routed, axis-aligned wires and works out the junction points and
 * text-overlapping points to report with them. Run puts each wire's endpoints in (X, Y) order,
 * then applies three rewrites in sequence: collinear merging, jog removal and four-way staggering.
 * Each rewrite loops until no rule applies, and the latter two re-merge collinear wires after
 * every change. The WireCostField is used only to check that moved or added wires cross free cells
 * and to find cells lying on text. Junctions are the router's own plus the tee and three-way
 * meetings found in the final wire set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout.CostShaped;

/// <summary>Local tidying passes over the negotiated wire set.</summary>
public static class WireTidyPass
{
   public static TidyResult Run(IReadOnlyList<PlannedWire> wires, IReadOnlyList<Vector2L> routerJunctions, WireCostField field)
   {
      ArgumentNullException.ThrowIfNull(wires);
      ArgumentNullException.ThrowIfNull(routerJunctions);
      ArgumentNullException.ThrowIfNull(field);

      // Every later step assumes Start precedes End, since Interior and the merge bounds rely on
      // that ordering.
      List<PlannedWire> current = wires.Select(Normalize).ToList();
      current = MergeCollinear(current);
      current = RemoveJogs(current, field);
      current = StaggerFourWays(current, field);
      // The HashSet drops duplicates, because a tee point can be yielded once per wire ending
      // there as well as by the endpoint-count rule.
      var junctions = new HashSet<Vector2L>(routerJunctions);
      junctions.UnionWith(TeeJunctions(current));
      // Text points are every grid cell of a final wire that the field marks as text, converted
      // back to world coordinates and de-duplicated.
      List<Vector2L> text = current.SelectMany(Cells).Where(field.IsText).Select(c => c.World).Distinct().ToList();
      // Junctions are sorted by X and then Y, so the output order does not depend on hash order.
      return new TidyResult(current, junctions.OrderBy(j => j.X).ThenBy(j => j.Y).Select(j => new PlannedJunction(j)).ToList(), text);
   }

   private static PlannedWire Normalize(PlannedWire w) => (w.Start.X, w.Start.Y).CompareTo((w.End.X, w.End.Y)) <= 0 ? w : new PlannedWire(w.End, w.Start, w.Net);

   private static bool Horizontal(PlannedWire w) => w.Start.Y == w.End.Y;

   private static long Length(PlannedWire w) => Math.Abs(w.End.X - w.Start.X) + Math.Abs(w.End.Y - w.Start.Y);

   /// <summary>
   /// Walks from the start cell to the end cell one cell at a time, including both ends. A
   /// zero-length wire yields its single cell.
   /// </summary>
   private static IEnumerable<GridCell> Cells(PlannedWire w)
   {
      GridCell start = GridCell.Of(w.Start), end = GridCell.Of(w.End);
      int steps = Math.Max(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
      int sx = Math.Sign(end.X - start.X), sy = Math.Sign(end.Y - start.Y);
      for (int i = 0; i <= steps; i++)
      {
         yield return new GridCell(start.X + (sx * i), start.Y + (sy * i));
      }
   }

   /// <summary>
   /// Strictly between the endpoints on the wire's own line. This works only for normalized wires.
   /// A zero-length wire counts as horizontal and has no interior.
   /// </summary>
   private static bool Interior(Vector2L p, PlannedWire w) => p != w.Start && p != w.End && (Horizontal(w) ? p.Y == w.Start.Y && p.X > w.Start.X && p.X < w.End.X : p.X == w.Start.X && p.Y > w.Start.Y && p.Y < w.End.Y);

   private static List<PlannedWire> MergeCollinear(List<PlannedWire> wires)
   {
      List<PlannedWire> current = wires.Select(Normalize).ToList();
      bool changed = true;
      while (changed)
      {
         changed = false;
         for (int i = 0; i < current.Count && !changed; i++)
         {
            for (int j = i + 1; j < current.Count; j++)
            {
               PlannedWire a = current[i], b = current[j];
               // Skips the pair unless both wires share a net, orientation and line, and one
               // wire's end is the other's start. Overlapping wires that share no endpoint stay
               // separate.
               if (a.Net != b.Net || Horizontal(a) != Horizontal(b) || (Horizontal(a) ? a.Start.Y != b.Start.Y : a.Start.X != b.Start.X) || a.End != b.Start && b.End != a.Start)
               {
                  continue;
               }

               // For example, (0,0)-(10,0) and (10,0)-(20,0) on one net become (0,0)-(20,0). The
               // scan then restarts, because indices have shifted.
               Vector2L start = Less(a.Start, b.Start) ? a.Start : b.Start;
               Vector2L end = Less(a.End, b.End) ? b.End : a.End;
               current[i] = new PlannedWire(start, end, a.Net);
               current.RemoveAt(j);
               changed = true;
               break;
            }
         }
      }
      return current;
   }

   private static bool Less(Vector2L a, Vector2L b) => (a.X, a.Y).CompareTo((b.X, b.Y)) < 0;

   private static List<PlannedWire> RemoveJogs(List<PlannedWire> wires, WireCostField field)
   {
      List<PlannedWire> work = new(wires);
      bool changed = true;
      while (changed)
      {
         changed = false;
         // A jog is any wire exactly 12700 long. The list is snapshotted, and the loop breaks
         // after a rewrite so that it restarts on the new list.
         foreach (PlannedWire jog in work.Where(w => Length(w) == 12700).ToList())
         {
            PlannedWire? first = work.FirstOrDefault(w => w != jog && w.Net == jog.Net && Horizontal(w) != Horizontal(jog) && (w.End == jog.Start || w.Start == jog.Start));
            PlannedWire? second = work.FirstOrDefault(w => w != jog && w != first && w.Net == jog.Net && Horizontal(w) != Horizontal(jog) && (w.Start == jog.End || w.End == jog.End));
            if (first == null || second == null)
            {
               continue;
            }

            // The longer perpendicular leg stays in place. The shorter leg is moved onto the
            // longer leg's line.
            PlannedWire keep = Length(first) >= Length(second) ? first : second;
            PlannedWire move = keep == first ? second : first;
            Vector2L joined = move == first ? jog.Start : jog.End;
            Vector2L farEnd = move.Start == joined ? move.End : move.Start;
            Vector2L bend = Horizontal(keep) ? new Vector2L(farEnd.X, keep.Start.Y) : new Vector2L(keep.Start.X, farEnd.Y);
            // The rewrite goes ahead only when exactly one perpendicular wire meets the moved
            // leg's far end, because that wire must be stretched to the new bend.
            List<PlannedWire> ends = work.Where(w => w != move && w != jog && w.Net == jog.Net && Horizontal(w) != Horizontal(move) && (w.Start == farEnd || w.End == farEnd)).ToList();
            if (ends.Count != 1)
            {
               continue;
            }

            PlannedWire end = ends[0];
            // Example: jog (0,50000)-(12700,50000), first (0,0)-(0,50000), second
            // (12700,50000)-(12700,60000), end (12700,60000)-(80000,60000). The shorter second leg
            // moves to x=0, giving replacement (0,50000)-(0,60000) and newEnd
            // (0,60000)-(80000,60000).
            PlannedWire replacement = Normalize(Horizontal(keep) ? new PlannedWire(new Vector2L(move.Start.X, keep.Start.Y), new Vector2L(move.End.X, keep.Start.Y), jog.Net) : new PlannedWire(new Vector2L(keep.Start.X, move.Start.Y), new Vector2L(keep.Start.X, move.End.Y), jog.Net));
            PlannedWire newEnd = Normalize(end.Start == farEnd ? new PlannedWire(bend, end.End, end.Net) : new PlannedWire(end.Start, bend, end.Net));
            // A wire with no net is checked as "<fixed>". If newEnd has zero length it is not
            // checked and is dropped.
            if (!Cells(replacement).All(cell => field.IsFree(jog.Net ?? "<fixed>", cell, Horizontal(replacement))) || Length(newEnd) > 0 && !Cells(newEnd).All(cell => field.IsFree(jog.Net ?? "<fixed>", cell, Horizontal(newEnd))))
            {
               continue;
            }

            work.Remove(first);
            work.Remove(jog);
            work.Remove(second);
            work.Remove(end);
            work.Add(Normalize(keep));
            work.Add(replacement);
            if (Length(newEnd) > 0)
            {
               work.Add(newEnd);
            }
            // The merge joins keep and replacement. In the example this produces (0,0)-(0,60000),
            // so the jog is gone.
            work = MergeCollinear(work);
            changed = true;
            break;
         }
      }
      return work;
   }

   /// <summary>
   /// Yields endpoints that land inside another wire of the same net. It also yields points where
   /// three or more same-net endpoints coincide, so the same point can be yielded more than once.
   /// </summary>
   private static IEnumerable<Vector2L> TeeJunctions(List<PlannedWire> wires)
   {
      foreach (PlannedWire w in wires)
      {
         Vector2L[] ends = [w.Start, w.End];
         foreach (Vector2L end in ends.Where(end => wires.Any(o => o != w && o.Net == w.Net && Interior(end, o))))
         {
            yield return end;
         }
      }
      foreach (var group in wires.SelectMany(w => new[] { (w.Net, w.Start), (w.Net, w.End) }).GroupBy(t => t).Where(g => g.Count() >= 3))
      {
         yield return group.Key.Item2;
      }
   }

   /// <summary>
   /// Breaks same-net crossings where each wire passes through the other's interior. The vertical
   /// wire's upper part is shifted 12700 to the right, leaving two tees in place of a four-way
   /// crossing.
   /// </summary>
   private static List<PlannedWire> StaggerFourWays(List<PlannedWire> wires, WireCostField field)
   {
      List<PlannedWire> work = new(wires);
      bool changed = true;
      while (changed)
      {
         changed = false;
         for (int i = 0; i < work.Count && !changed; i++)
         {
            for (int j = 0; j < work.Count && !changed; j++)
            {
               PlannedWire horizontal = work[i], vertical = work[j];
               if (i == j || horizontal.Net != vertical.Net || !Horizontal(horizontal) || Horizontal(vertical))
               {
                  continue;
               }

               Vector2L cross = new(vertical.Start.X, horizontal.Start.Y);
               if (!Interior(cross, horizontal) || !Interior(cross, vertical))
               {
                  continue;
               }

               const long offset = 12700;
               // Only the shifted vertical piece is checked against the field. The two short
               // horizontal connectors are not checked.
               PlannedWire element = new(new Vector2L(cross.X + offset, cross.Y), new Vector2L(cross.X + offset, vertical.End.Y), vertical.Net);
               if (!Cells(element).All(c => field.IsFree(vertical.Net ?? "<fixed>", c, horizontal: false)))
               {
                  continue;
               }

               // The vertical is cut at the crossing point. Because the wire is normalized, Start
               // is its lower-Y end.
               work[j] = new PlannedWire(vertical.Start, cross, vertical.Net);
               work.Add(new PlannedWire(cross, new Vector2L(cross.X + offset, cross.Y), vertical.Net));
               work.Add(element);
               work.Add(new PlannedWire(new Vector2L(cross.X + offset, vertical.End.Y), vertical.End, vertical.Net));
               // Zero-length pieces are removed before merging, because a connector can collapse
               // when the crossing is level with an endpoint.
               work = MergeCollinear(work.Where(w => Length(w) > 0).ToList());
               changed = true;
            }
         }
      }
      return work;
   }
}
