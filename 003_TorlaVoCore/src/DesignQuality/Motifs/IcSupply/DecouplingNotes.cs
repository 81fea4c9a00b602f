using System.Runtime.CompilerServices;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Motifs.IcSupply;

/// <summary>
/// The schematic's own statement of which rail a decoupling capacitor serves, read from text that is
/// enclosed with it — a coordinate is not an owner, and a neighbouring label belongs to the rail it
/// names, not to the capacitor beside it.
/// </summary>
public static class DecouplingNotes
{
    /// <summary>
    /// How far from the capacitor a label may sit to count as saying something about it. Non-zero because
    /// the common place for a note is just outside the rectangle it describes; it is still small compared
    /// with where a different capacitor or rail would be drawn.
    /// </summary>
    public const long NoteRadiusIu = 254000;

    /// <summary>Text inside a rectangle, or within <see cref="NoteRadiusIu"/> of it.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="sheet"/> is null.</exception>
    public static IReadOnlyList<NoteGroup> Candidates(Schematic sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        // With no text of either kind there is nothing to own, so the net graph and geometry are
        // never built.
        if (sheet.Texts.Count == 0 && sheet.TextBoxes.Count == 0)
        {
            return [];
        }

        SchematicQualityContext context = new(new QualitySettings(), SchematicNetGraph.Build(sheet), SchematicGeometry.Build(sheet), null, null);
        IcSupplyAnalysis analysis = IcSupplyAnalysis.Build(sheet, context);
        List<Box2L> frames = Frames(sheet);
        List<NoteGroup> groups = [];
        foreach ((IcRail rail, List<OwnedCap> island) in DecouplingCapIslandRule.Islands(analysis, context))
        {
            List<SchSymbol> caps = island.Select(c => c.Cap.Symbol).ToList();
            List<Box2L> boxes = caps.Select(context.Geometry.SymbolGraphicalBodyBox)
                .Where(b => b.Size != Vector2L.Zero).ToList();
            // Zero-size bodies were dropped above, so an island with no measurable body has
            // nothing to measure a gap from.
            if (boxes.Count == 0)
            {
                continue;
            }

            // The smallest frame holding the whole island. One rectangle per capacitor would let them walk
            // into separate frames and be decided independently; a single cap whose frame is exactly its
            // own body is the common case and is group-of-one.
            Box2L box = Union(boxes);
            // Smallest-area frame wins: a 10×10 frame (area 100) beats a 30×20 one (600). The area
            // is computed in double so that multiplying two large coordinates cannot overflow
            // long. The cast to Box2L? makes "no frame" come out as null rather than a default
            // box.
            Box2L? frame = frames.Where(f => Contains(f, box)).OrderBy(f => (double)f.Size.X * f.Size.Y).Cast<Box2L?>().FirstOrDefault();
            List<(CandidateNote note, long gap)> owned = [];
            foreach ((string text, Vector2L at, Box2L rect) in Texts(sheet))
            {
                // Text fully inside the chosen frame counts at any distance. Without a frame, only
                // the radius test applies.
                bool enclosed = frame is { } f && Contains(f, rect);
                long gap = Gap(box, rect);
                // The radius is inclusive: a gap of exactly NoteRadiusIu still counts.
                if (!enclosed && gap > NoteRadiusIu)
                {
                    continue;
                }

                owned.Add((new CandidateNote(text, at, enclosed), gap));
            }

            if (owned.Count == 0)
            {
                continue;
            }

            // Fall back to the first listed name, then to "?", so the group key is never built
            // from null.
            string railName = rail.Rail.CanonicalName ?? (rail.Rail.Names.Count > 0 ? rail.Rail.Names[0] : "?");
            groups.Add(new NoteGroup(
                rail.Ic.Reference + "|" + railName, rail.Ic.Reference, railName, rail.Rail.Names, caps,
                [.. owned.OrderByDescending(n => n.note.Enclosing).ThenBy(n => n.gap).Select(n => n.note)]));
        }

        return groups;
    }

    /// <summary>
    /// Interprets every candidate and records the decision, returning what it decided (and what each
    /// interpretation attempt proved, for the recorder). <paramref name="interpreter"/> null leaves every
    /// group Unestablished — the offline test and CLI path, which exercises everything except the wording.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="sheet"/> is null.</exception>
    public static List<(NoteGroup group, NoteDecision decision, Repair.AiAttempt? attempt)> Decide(
        Schematic sheet, INoteIntentInterpreter? interpreter)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        // Clear the old book before anything else. If Candidates or the interpreter throws, the
        // sheet is left with no decisions rather than a previous run's.
        s_decisions.Remove(sheet);
        List<(NoteGroup, NoteDecision, Repair.AiAttempt?)> results = [];
        Dictionary<Guid, (NoteDecision decision, NoteGroup group)> book = [];
        foreach (NoteGroup group in Candidates(sheet))
        {
            (NoteDecision decision, Repair.AiAttempt? attempt) = interpreter is null
                ? (NoteDecision.Unestablished("no AI interpretation available"), null)
                : interpreter.Interpret(sheet, group);
            results.Add((group, decision, attempt));
            foreach (SchSymbol cap in group.Caps)
            {
                // A capacitor listed in more than one group keeps the decision of the first group
                // that listed it. Later groups never overwrite it.
                book.TryAdd(cap.Id, (decision, group));
            }
        }

        // The book is attached only after every group is decided, so a partial run is never
        // visible.
        s_decisions.AddOrUpdate(sheet, book);
        return results;
    }

    /// <summary>The decision a capacitor's rank rests on, or null if none was made for it.</summary>
    /// <exception cref="ArgumentNullException">An argument is null.</exception>
    public static (NoteDecision decision, NoteGroup group)? DecisionOf(Schematic sheet, SchSymbol cap)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(cap);
        return s_decisions.TryGetValue(sheet, out Dictionary<Guid, (NoteDecision decision, NoteGroup group)>? book)
               && book.TryGetValue(cap.Id, out (NoteDecision decision, NoteGroup group) hit)
            ? hit
            : null;
    }

    /// <summary>Discards the recorded decisions — the repair engine's baseline rebuild reruns Evaluate.</summary>
    public static void Forget(Schematic sheet) => s_decisions.Remove(sheet);

    /// <summary>
    /// References wired to a capacitor's own pins that were not there before, excluding the owner the
    /// note names — the case that has to veto the repair, because connecting a second IC can only dilute
    /// the capacitor's vote while the AI has still called it unrelated. Constrained because the model may
    /// not alter wires or junctions, so the accepting reruns the rules on a sheet that still has them.
    /// </summary>
    /// <exception cref="ArgumentNullException">An argument is null.</exception>
    public static List<string> NewForeignWiring(
        Schematic sheet, IReadOnlyDictionary<Guid, HashSet<string>> wiredBefore, SchematicGeometry geometry, SchematicNetGraph graph)
    {
        // The other arguments are checked inside WiredIcs.
        ArgumentNullException.ThrowIfNull(wiredBefore);
        List<string> identified = [];
        foreach ((SchSymbol cap, HashSet<string> wired) in WiredIcs(sheet, geometry, graph))
        {
            (NoteDecision entry, NoteGroup)? decision = DecisionOf(sheet, cap);
            // No recorded decision, or a note read as Unrelated, never vetoes.
            if (decision is null || decision.Value.entry.Intent == NoteIntent.Unrelated)
            {
                continue;
            }

            // A capacitor missing from wiredBefore has every wired reference treated as new.
            wiredBefore.TryGetValue(cap.Id, out HashSet<string>? before);
            foreach (string ic in wired.Where(ic => (before is null || !before.Contains(ic))
                                                    && !string.Equals(ic, decision.Value.entry.Owner, StringComparison.Ordinal)).Order(StringComparer.Ordinal))
            {
                identified.Add(decision.Value.entry.Intent != NoteIntent.Unestablished
                    ? $"{cap.Reference} is noted for {decision.Value.entry.Owner} (\"{decision.Value.entry.Quote}\"), not {ic}"
                    : $"{cap.Reference} has a designer note nearby and no established intent: not wired to {ic}");
            }
        }

        return identified;
    }

    /// <summary>
    /// The references wired to each capacitor that has a decision recorded — the vocabulary for
    /// <see cref="NewForeignWiring"/>, computed the same way on both sides of the comparison.
    /// </summary>
    /// <exception cref="ArgumentNullException">An argument is null.</exception>
    public static Dictionary<SchSymbol, HashSet<string>> WiredIcs(Schematic sheet, SchematicGeometry geometry, SchematicNetGraph graph)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(graph);
        // Keyed by symbol instance, so two symbol objects with the same Id stay separate entries.
        Dictionary<SchSymbol, HashSet<string>> found = new(ReferenceEqualityComparer.Instance);
        if (!s_decisions.TryGetValue(sheet, out Dictionary<Guid, (NoteDecision decision, NoteGroup group)>? book) || book.Count == 0)
        {
            return found;
        }

        foreach (SchSymbol cap in sheet.Symbols.Where(s => book.ContainsKey(s.Id)))
        {
            HashSet<string> wired = new(StringComparer.Ordinal);
            foreach (QualityPin pin in geometry.Pins(cap))
            {
                SchNetFragment? fragment = graph.FragmentAt(0, pin.World);
                // Only fragments that carry at least one wire contribute references.
                if (fragment is not null && fragment.Wires.Count > 0)
                {
                    wired.UnionWith(fragment.Pins.Select(p => p.Symbol.Reference).Where(IcSupplyAnalysis.IsIcReference));
                }
            }

            found[cap] = wired;
        }

        return found;
    }

    /// <summary>Whether a decision run has happened for this sheet — the repair engine's no-op test.</summary>
    public static bool HasDecisions(Schematic sheet)
        => s_decisions.TryGetValue(sheet, out Dictionary<Guid, (NoteDecision decision, NoteGroup group)>? book) && book.Count > 0;

    /// <summary>
    /// Keyed by sheet instance. An entry does not keep its sheet alive and goes away when the sheet
    /// is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Schematic, Dictionary<Guid, (NoteDecision decision, NoteGroup group)>> s_decisions = new();

    private static IEnumerable<(string text, Vector2L at, Box2L rect)> Texts(Schematic sheet)
    {
        foreach (SchText text in sheet.Texts.Where(t => !string.IsNullOrWhiteSpace(t.Value)))
        {
            IReadOnlyList<Box2L> boxes = SchematicGeometry.TextBoxes(text);
            // Text with no measured box becomes a zero-size box at its position, so Union is never
            // given an empty list.
            yield return (text.Value, text.Position, boxes.Count > 0 ? Union(boxes) : new Box2L(text.Position, Vector2L.Zero));
        }

        foreach (SchTextBox box in sheet.TextBoxes.Where(t => !string.IsNullOrWhiteSpace(t.Value)))
        {
            yield return (box.Value, box.Start, Rect(box.Start, box.End));
        }
    }

    /// <summary>
    /// Rectangles the designer drew: explicit ones, and polylines that form four axis-aligned sides — the
    /// files round-trip, so a figure drawn in KiCad reads back as lines, not as a frame.
    /// </summary>
    private static List<Box2L> Frames(Schematic sheet)
    {
        List<Box2L> frames = [];
        List<(long y, long x0, long x1)> horizontal = [];
        List<(long x, long y0, long y1)> vertical = [];
        foreach (SchShape shape in sheet.Shapes)
        {
            if (shape.ShapeType == SchShapeType.Rectangle)
            {
                frames.Add(Rect(shape.Start, shape.End));
            }
            else if (shape.ShapeType == SchShapeType.Polyline && shape.Points.Count >= 3 && shape.Points[0] == shape.Points[^1])
            {
                // A closed polyline of three or more points adds its bounding box as a frame, whether
                // or not it is rectangular.
                frames.Add(Union([.. shape.Points.Select(p => new Box2L(p, Vector2L.Zero))]));
            }

            if (shape.ShapeType != SchShapeType.Polyline)
            {
                continue;
            }

            // Diagonal and zero-length segments are ignored. Only axis-aligned sides can take part
            // in a frame.
            for (int i = 0; i + 1 < shape.Points.Count; i++)
            {
                Vector2L from = shape.Points[i], to = shape.Points[i + 1];
                if (from.Y == to.Y && from.X != to.X)
                {
                    horizontal.Add((from.Y, Math.Min(from.X, to.X), Math.Max(from.X, to.X)));
                }
                else if (from.X == to.X && from.Y != to.Y)
                {
                    vertical.Add((from.X, Math.Min(from.Y, to.Y), Math.Max(from.Y, to.Y)));
                }
            }
        }

        foreach ((long top, long x0, long x1) in horizontal)
        {
            // Pair each horizontal side with a lower one of identical x-span. The sides may come
            // from different polylines.
            foreach ((long bottom, long left, long right) in horizontal.Where(h => h.y > top && h.x0 == x0 && h.x1 == x1))
            {
                // A vertical side must cover the whole height from top to bottom at each end of
                // the span.
                bool l = vertical.Exists(v => v.x == x0 && v.y0 <= top && v.y1 >= bottom);
                bool r = vertical.Exists(v => v.x == x1 && v.y0 <= top && v.y1 >= bottom);
                if (l && r && left == x0 && right == x1)
                {
                    frames.Add(new Box2L(new Vector2L(x0, top), new Vector2L(x1 - x0, bottom - top)));
                }
            }
        }

        return frames;
    }

    /// <summary>
    /// Normalises any two opposite corners: (5,8) and (2,3) give position (2,3), size (3,5).
    /// </summary>
    private static Box2L Rect(Vector2L a, Vector2L b)
        => new(new Vector2L(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)), new Vector2L(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)));

    /// <summary>
    /// Min and Max throw on an empty list. Every caller passes at least one box.
    /// </summary>
    private static Box2L Union(IReadOnlyList<Box2L> boxes)
    {
        long x0 = boxes.Min(b => b.Position.X), y0 = boxes.Min(b => b.Position.Y);
        return new Box2L(new Vector2L(x0, y0), new Vector2L(boxes.Max(b => b.Right) - x0, boxes.Max(b => b.Bottom) - y0));
    }

    /// <summary>
    /// Edges are inclusive, so a box equal to the frame counts as contained.
    /// </summary>
    private static bool Contains(Box2L outer, Box2L inner)
        => inner.Position.X >= outer.Position.X && inner.Right <= outer.Right
                                                && inner.Position.Y >= outer.Position.Y && inner.Bottom <= outer.Bottom;

    /// <summary>
    /// Euclidean distance between nearest edges; zero when the boxes touch or overlap. With dx 3
    /// and dy 4 it gives 5. Squaring is done in double to avoid long overflow, and the result is
    /// truncated toward zero.
    /// </summary>
    private static long Gap(Box2L a, Box2L b)
    {
        long dx = Math.Max(0, Math.Max(a.Position.X - b.Right, b.Position.X - a.Right));
        long dy = Math.Max(0, Math.Max(a.Position.Y - b.Bottom, b.Position.Y - a.Bottom));
        return (long)Math.Sqrt((double)dx * dx + (double)dy * dy);
    }
}
