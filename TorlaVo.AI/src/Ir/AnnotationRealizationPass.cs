using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Places each AI-authored annotation (section heading, note) and each grouping hint
/// next to its functional block in the placed schematic, as native <see cref="SchText"/>.
/// Text is kept clear of part boxes, wires, power symbols and existing labels where
/// possible; anything that cannot be resolved or placed cleanly is reported as a warning,
/// and an aggregate provenance warning is emitted whenever anything was placed.
/// </summary>
internal static class AnnotationRealizationPass
{
    /// <summary>~2 grid cells of vertical clearance between a block's boxes and the
    /// text band directly above it, so annotation text does not touch part geometry.</summary>
    private const long AnchorClearance = 50_800;

    /// <summary>A small keep-out margin around placed text so two annotation texts (or a
    /// text and a part's box) almost touching don't read as one another's content.</summary>
    private const long ObstacleMarginIu = 3_810;

    /// <summary>Climb steps tried before accepting a best-effort placement (which the
    /// caller reports as placed-with-possible-overlap).</summary>
    private const int MaxProbeSteps = 60;

    /// <summary>Conservative reach around <c>power:*</c> symbols, whose anchor can sit
    /// well away from their drawn glyph.</summary>
    private const long PowerGlyphReachIu = 101_600;

    internal const string UnplacedAnchorPrefix = "ANNOTATION:";
    internal const string OverlapPlacedPrefix = "ANNOTATION-OVERLAP:";
    internal const string ProvenancePrefix = "ANNOTATION-PROVENANCE:";
    internal const string GroupUnplacedPrefix = "ANNOTATION-GROUP:";
    internal const string GroupInvalidHeadingPrefix = "ANNOTATION-GROUP-INVALID:";
    internal const string SupersededPrefix = "ANNOTATION-SUPERSEDED:";
    internal const string BudgetPrefix = "ANNOTATION-BUDGET:";

    /// <summary>Upper bound on annotations (group headings included) realized per sheet.</summary>
    private const int MaxRealizedAnnotations = 6;

    /// <summary>
    /// Compatibility entry point: captures the current intent and uses a fresh
    /// uuid session without cancellation.
    /// </summary>
    internal static void Apply(
        TorlaVo.Core.Model.Schematic.Schematic sch,
        BoardDesign design,
        IReadOnlyList<(string NetName, Box2L BodyBox)> placedBoxes,
        List<string> warnings)
    {
        // The uuid session is built from an empty seed and a fixed scope name.
        Apply(sch, design, placedBoxes, warnings, SchematicCompiler.CaptureIntent(),
            new SchematicUuidSession(default(Guid?), "compatibility.annotation-realization"),
            CancellationToken.None);
    }

    internal static void Apply(
        TorlaVo.Core.Model.Schematic.Schematic sch,
        BoardDesign design,
        IReadOnlyList<(string NetName, Box2L BodyBox)> placedBoxes,
        List<string> warnings,
        TorlaVo.AI.Ir.Intent.ReconciledIntent? intent,
        SchematicUuidSession? uuids,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(sch);
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(placedBoxes);
        ArgumentNullException.ThrowIfNull(warnings);
        ArgumentNullException.ThrowIfNull(uuids);
        cancellationToken.ThrowIfCancellationRequested();

        // With no annotations and no hints, nothing is added to the schematic and no warning is
        // emitted, including the provenance warning.
        if (intent is null || (intent.Annotations.Count == 0 && intent.GroupingHints.Count == 0))
        {
            return;
        }

        // Annotation/grouping hints are keyed to synthesized block ids, so they
        // no-op on designs that are off the synthesized path.
        if (LayoutIntentPipeline.IsOffSynthesizedPath(design))
        {
            return;
        }

        // anchor id (Functional_Block_N / refdes) → its member refdes.
        var blockRefDes = ConnectorAnchoredLayoutPlanner.SynthesizedIntentBlocks(design)
            .ToDictionary(b => b.Instance, b => (IReadOnlyList<string>)b.Parts.Select(p => p.RefDes).ToList(), StringComparer.Ordinal);

        // One refdes can appear in several rows; its boxes are merged into one enclosing box. The
        // key is the refdes even though the field is named NetName.
        var boxByRefDes = placedBoxes
            .GroupBy(row => row.NetName, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => Union(g.Select(row => row.BodyBox)),
                StringComparer.Ordinal);

        List<Box2L> obstacles = BuildObstacles(sch, placedBoxes);

        // Every block id a hint claims is covered by that hint's heading — a standalone
        // per-block heading for the same anchor is then dropped as superseded rather
        // than double-labelling the same parts.
        var coveredBlockIds = new HashSet<string>(StringComparer.Ordinal);
        var constructed = new List<(string Anchor, AnnotationKind Kind, string Text, Box2L AnchorBox)>();

        foreach (var hint in intent.GroupingHints)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Block ids are joined with commas to name the group, both in warnings and as the
            // anchor name used for the group heading.
            var hintId = string.Join(",", hint.BlockIds);
            if (string.IsNullOrWhiteSpace(hint.Heading))
            {
                warnings.Add($"{GroupInvalidHeadingPrefix} group [{hintId}] has a null or blank Heading; skipped");
                continue;
            }

            Box2L? band = ResolveGroupAnchorBox(hint.BlockIds, blockRefDes, boxByRefDes);
            if (band is null)
            {
                warnings.Add($"{GroupUnplacedPrefix} group [{hintId}] has no placed geometry; skipped");
                continue;
            }

            // Group headings get the expanded box so they start above whatever already sits over
            // the grouped blocks; per-block annotations use their raw anchor box.
            Box2L placementAnchorBox = ExpandGroupAnchorBoxAboveObstacles(band.Value, obstacles);
            // Ids are marked covered only after the heading and geometry checks pass, so a skipped
            // hint never supersedes standalone headings.
            foreach (var id in hint.BlockIds)
            {
                coveredBlockIds.Add(id);
            }

            constructed.Add((hintId, AnnotationKind.Heading, hint.Heading,
                placementAnchorBox));
        }

        foreach (AnnotationIntent ann in intent.Annotations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only headings are superseded; notes on a covered block are still placed.
            if (ann.Kind == AnnotationKind.Heading && IsSupersededByGroup(ann.Anchor, coveredBlockIds, blockRefDes))
            {
                warnings.Add($"{SupersededPrefix} heading anchored to '{ann.Anchor}' " +
                    "superseded by a grouping hint");
                continue;
            }

            Box2L? anchorBox = ResolveAnchorBox(ann.Anchor, blockRefDes, boxByRefDes);
            if (anchorBox is null)
            {
                warnings.Add($"{UnplacedAnchorPrefix} anchor '{ann.Anchor}' has no placed " +
                    "geometry; skipped");
                continue;
            }

            constructed.Add((ann.Anchor, ann.Kind, ann.Text, anchorBox.Value));
        }

        // Cap the realized annotations; each group hint counts as one.
        if (constructed.Count > MaxRealizedAnnotations)
        {
            foreach (var overflow in constructed.Skip(MaxRealizedAnnotations))
            {
                warnings.Add($"{BudgetPrefix} anchor '{overflow.Anchor}': realized " +
                    $"annotation cap ({MaxRealizedAnnotations}) reached");
            }

            // Group headings were added before standalone annotations, so they are the ones the
            // cap keeps first.
            constructed = constructed.Take(MaxRealizedAnnotations).ToList();
        }

        var placed = new List<PlacedAnnotation>(constructed.Count);
        var realizedCount = 0;
        foreach ((string Anchor, AnnotationKind Kind, string Text, Box2L AnchorBox) item in constructed)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (PlaceOne(sch, item.Text, item.Kind == AnnotationKind.Heading, item.AnchorBox, obstacles, placed, uuids, cancellationToken))
            {
                warnings.Add($"{OverlapPlacedPrefix} anchor '{item.Anchor}': no clear spot " +
                    $"within {MaxProbeSteps} steps; placed with possible overlap");
            }

            realizedCount++;
        }

        // Alignment runs only after every annotation has been placed, so each band is checked
        // against the final set of obstacles.
        AlignRowBands(placed, obstacles, uuids, cancellationToken);

        // realizedCount counts every text that was added, including those placed with a possible
        // overlap, so the provenance warning appears whenever any text went onto the sheet.
        if (realizedCount > 0)
        {
            warnings.Add($"{ProvenancePrefix} {realizedCount} AI-authored annotation(s) " +
                "rendered (review pending)");
        }
    }

    private readonly record struct PlacedAnnotation(SchText Text, Box2L AnchorBox, int ObstacleIndex);

    private static bool PlaceOne(
        TorlaVo.Core.Model.Schematic.Schematic sch,
        string text,
        bool isHeading,
        Box2L anchorBox,
        List<Box2L> obstacles,
        List<PlacedAnnotation> placed,
        SchematicUuidSession uuids,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        long x = anchorBox.Position.X;
        // Centring on the block's midpoint can push the text's left edge past the block's left
        // edge (text wider than the block); then the text is left-justified at the block's X
        // instead, so it never starts left of its anchor.
        long centeredX = LayoutGrid.SnapCoord(x + anchorBox.Size.X / 2);
        Box2L centeredBox = EstimateTextBox(text, x: centeredX, y: anchorBox.Position.Y, justify: TextJustifyH.Center, uuids);
        TextJustifyH chosenJustify;
        long chosenX;
        if (centeredBox.Position.X < x)
        {
            chosenJustify = TextJustifyH.Left;
            chosenX = LayoutGrid.SnapCoord(x);
        }
        else
        {
            chosenJustify = TextJustifyH.Center;
            chosenX = centeredX;
        }

        long y = LayoutGrid.SnapCoord(anchorBox.Position.Y - AnchorClearance);
        var ty = EstimateTextBox(text, x: chosenX, y: y, justify: chosenJustify, uuids);
        // Y grows downward here, so subtracting moves the text up: each step climbs one 25_400 row
        // away from the block. After MaxProbeSteps failed steps the last tried Y is kept even
        // though it still collides.
        for (var step = 0; step < MaxProbeSteps && Collides(ty, obstacles); step++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            y -= 25_400;
            ty = EstimateTextBox(text, x: chosenX, y: y, justify: chosenJustify, uuids);
        }

        // Re-tested after the loop because the loop also stops on the step limit; true means the
        // text is placed anyway and the caller reports a possible overlap.
        var bestOverlaps = Collides(ty, obstacles);
        var schText = new SchText
        {
            Id = uuids.Next("annotation.text"),
            Value = text,
            Position = new Vector2L(chosenX, y),
            TextHeight = 12_700,
            TextWidth = 12_700,
            HasExplicitUuid = true,
            JustifyH = chosenJustify,
            IsBold = isHeading,
        };

        sch.Texts.Add(schText);
        // The obstacle index is recorded before the box is appended, so it is exactly the slot the
        // next line fills; AlignRowBands relies on this to replace that entry when the text moves.
        placed.Add(new PlacedAnnotation(schText, anchorBox, obstacles.Count));
        // The placed text becomes an obstacle so later annotations in this pass climb past it
        // instead of landing on top of it.
        obstacles.Add(ty);
        return bestOverlaps;
    }

    /// <summary>
    /// Final alignment: once every annotation is placed, annotations whose anchor boxes
    /// sit in the same horizontal band (their Y-ranges overlap, directly or transitively)
    /// are moved to one shared Y, starting from the lowest current Y among the members
    /// and climbing one grid step at a time until the whole row is clear of every other
    /// obstacle and of each other. If no clear row is found within
    /// <see cref="MaxProbeSteps"/> steps, the band keeps its individual placements.
    /// JustifyH and X are unchanged; each moved text's obstacle entry is updated to its
    /// new box so later checks compare against the current position.
    /// </summary>
    private static void AlignRowBands(List<PlacedAnnotation> placed, List<Box2L> obstacles, SchematicUuidSession uuids, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var n = placed.Count;
        if (n < 2)
        {
            return;
        }

        // Transitive same-band grouping via union-find: any two placed anchor boxes
        // whose Y-ranges overlap belong to the same band, directly or transitively.
        var parent = new int[n];
        for (var i = 0; i < n; i++)
        {
            parent[i] = i;
        }

        int Find(int i)
        {
            while (parent[i] != i)
            {
                // Path halving: each visited node is pointed at its grandparent, which keeps later
                // Find calls short.
                parent[i] = parent[parent[i]];
                i = parent[i];
            }

            return i;
        }

        for (var i = 0; i < n; i++)
        {
            for (var j = i + 1; j < n; j++)
            {
                if (YRangesOverlap(placed[i].AnchorBox, placed[j].AnchorBox))
                {
                    var ri = Find(i);
                    var rj = Find(j);
                    if (ri != rj)
                    {
                        parent[ri] = rj;
                    }
                }
            }
        }

        // Grouping by root gives one band per connected set of overlapping anchor boxes; a member
        // can join a band through a chain of overlaps even when it does not overlap every other
        // member.
        var bands = Enumerable.Range(0, n).GroupBy(Find);

        foreach (var band in bands)
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<int> members = band.ToList();
            if (members.Count >= 2)
            {
                // Current (possibly climbed) Y per item, not re-derived from the anchor.
                long candidateY = members.Max(m => placed[m].Text.Position.Y);

                // Climb the shared row until every member is clear, ignoring the
                // members' own obstacle entries.
                int extraSteps = 0;
                while (extraSteps < MaxProbeSteps && !IsClearForAll(members, candidateY))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    candidateY -= 25_400;
                    extraSteps++;
                }

                // Re-checked because the loop also exits when the step limit runs out; only a
                // verified clear row is applied, otherwise the band keeps its individual
                // placements.
                if (IsClearForAll(members, candidateY))
                {
                    foreach (var m in members)
                    {
                        PlacedAnnotation item = placed[m];
                        if (item.Text.Position.Y == candidateY)
                        {
                            continue;
                        }

                        // X and JustifyH are kept, so only the vertical position of the measured
                        // box changes.
                        var replacedBox = EstimateTextBox(item.Text.Value, x: item.Text.Position.X, y: candidateY, justify: item.Text.JustifyH, uuids);
                        item.Text.Position = new Vector2L(item.Text.Position.X, candidateY);
                        // Keep the obstacle entry in step with the text's new position.
                        obstacles[item.ObstacleIndex] = replacedBox;
                    }
                }
                // else: leave this band exactly as it was individually placed.
            }
        }

        bool IsClearForAll(List<int> members, long candidateY)
        {
            // Each member's own current box is excluded, since the member is being moved away from
            // it; the members are instead checked against one another at the candidate row below.
            var excluded = members.Select(m => placed[m].ObstacleIndex).ToHashSet();
            var boxes = members.Select(m =>
            {
                PlacedAnnotation ann = placed[m];
                return EstimateTextBox(ann.Text.Value, x: ann.Text.Position.X, y: candidateY, justify: ann.Text.JustifyH, uuids);
            }).ToList();
            for (var bi = 0; bi < boxes.Count; bi++)
            {
                for (var oi = 0; oi < obstacles.Count; oi++)
                {
                    if (excluded.Contains(oi))
                    {
                        continue;
                    }

                    if (Overlaps(boxes[bi], obstacles[oi]))
                    {
                        return false;
                    }
                }

                for (var oj = bi + 1; oj < boxes.Count; oj++)
                {
                    if (Overlaps(boxes[bi], boxes[oj]))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

    private static bool YRangesOverlap(Box2L a, Box2L b) =>
        a.Position.Y < b.Bottom && b.Position.Y < a.Bottom;

    private static List<Box2L> BuildObstacles(
        TorlaVo.Core.Model.Schematic.Schematic sch,
        IReadOnlyList<(string NetName, Box2L BodyBox)> placedBoxes)
    {
        var obstacles = new List<Box2L>(placedBoxes.Count + sch.Wires.Count + sch.Symbols.Count);

        foreach ((string NetName, Box2L BodyBox) in placedBoxes)
        {
            Box2L box = BodyBox;
            obstacles.Add(box);
        }

        foreach (SchWire wire in sch.Wires)
        {
            // The wire is turned into a box from its min corner. A horizontal or vertical wire
            // gets zero height or width, and Overlaps still catches it through the margin.
            long x = Math.Min(wire.Start.X, wire.End.X);
            long y = Math.Min(wire.Start.Y, wire.End.Y);
            obstacles.Add(new Box2L(
                new Vector2L(x, y),
                new Vector2L(Math.Abs(wire.End.X - wire.Start.X), Math.Abs(wire.End.Y - wire.Start.Y))));
        }

        foreach (SchSymbol symbol in sch.Symbols)
        {
            // The anchor alone does not show where the drawn glyph is, so a square of
            // PowerGlyphReachIu on every side of the anchor is reserved (for example 203_200
            // wide).
            if (symbol.LibId.StartsWith("power:", StringComparison.Ordinal))
            {
                // Keep annotations off the area a power symbol's glyph can cover.
                obstacles.Add(new Box2L(
                    new Vector2L(symbol.Position.X - PowerGlyphReachIu,
                        symbol.Position.Y - PowerGlyphReachIu),
                    new Vector2L(PowerGlyphReachIu * 2, PowerGlyphReachIu * 2)));
            }

            // A symbol's own reference/value text is an obstacle too.
            obstacles.AddRange(SchematicGeometry.TextBoxes(symbol));
        }

        foreach (SchLabel label in sch.Labels)
        {
            obstacles.AddRange(SchematicGeometry.TextBoxes(label));
        }

        foreach (SchGlobalLabel label in sch.GlobalLabels)
        {
            obstacles.AddRange(SchematicGeometry.TextBoxes(label));
        }

        foreach (SchHierarchicalLabel label in sch.HierarchicalLabels)
        {
            obstacles.AddRange(SchematicGeometry.TextBoxes(label));
        }

        return obstacles;
    }

    private static Box2L EstimateTextBox(string text, long x, long y, TextJustifyH justify, SchematicUuidSession uuids)
    {
        var probe = new SchText
        {
            Id = uuids.Next("annotation.text-measure-probe"),
            Value = text ?? string.Empty,
            Position = new Vector2L(x, y),
            TextHeight = 12_700,
            TextWidth = 12_700,
            JustifyH = justify,
        };

        IReadOnlyList<Box2L> boxes = SchematicGeometry.TextBoxes(probe);
        if (boxes.Count > 0)
        {
            return boxes[0];
        }

        // Text that yields no measurable box: fall back to a small fixed-size,
        // anchor-aligned estimate.
        long fallbackSize = 12_700;
        // A centred anchor sits at the box's horizontal middle and a left one at its left edge.
        // Vertically the box is always centred on y: 12_700 tall means y − 6_350 to y + 6_350.
        var estimatedX = justify == TextJustifyH.Center ? x - (fallbackSize / 2) : x;
        return new Box2L(new Vector2L(estimatedX, y - (fallbackSize / 2)), new Vector2L(fallbackSize, fallbackSize));
    }

    private static bool Overlaps(Box2L candidate, Box2L obstacle)
    {
        // Only the candidate is grown by the margin, so two boxes count as overlapping when they
        // are closer than ObstacleMarginIu, not only when they touch. The comparisons are strict,
        // so being exactly that far apart is clear.
        long cLeft = candidate.Position.X - ObstacleMarginIu;
        long cTop = candidate.Position.Y - ObstacleMarginIu;
        long cRight = candidate.Right + ObstacleMarginIu;
        long cBottom = candidate.Bottom + ObstacleMarginIu;
        return cLeft < obstacle.Right
            && cRight > obstacle.Position.X
            && cTop < obstacle.Bottom
            && cBottom > obstacle.Position.Y;
    }

    private static bool Collides(Box2L candidate, List<Box2L> obstacles, int excludeIndex = -1)
    {
        for (var i = 0; i < obstacles.Count; i++)
        {
            if (i == excludeIndex)
            {
                continue;
            }

            if (Overlaps(candidate, obstacles[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>A block anchor resolves to the union of its placed members' boxes
    /// (null when none is placed); any other anchor is looked up as a refdes.</summary>
    private static Box2L? ResolveAnchorBox(
        string anchor,
        Dictionary<string, IReadOnlyList<string>> blockRefDes,
        Dictionary<string, Box2L> boxByRefDes)
    {
        if (blockRefDes.TryGetValue(anchor, out var members))
        {
            // Members without a placed box are skipped; the block resolves to null only when none
            // of them is placed.
            var found = members.Where(boxByRefDes.ContainsKey).Select(r => boxByRefDes[r]).ToList();
            return found.Count == 0 ? null : Union(found);
        }

        return boxByRefDes.TryGetValue(anchor, out var box) ? box : null;
    }

    private static Box2L? ResolveGroupAnchorBox(
        IReadOnlyList<string> blockIds,
        Dictionary<string, IReadOnlyList<string>> blockRefDes,
        Dictionary<string, Box2L> boxByRefDes)
    {
        var bands = blockIds.Select(id => ResolveAnchorBox(id, blockRefDes, boxByRefDes))
            .Where(b => b.HasValue).Select(b => b!.Value).ToList();
        return bands.Count == 0 ? null : Union(bands);
    }

    /// <summary>If any obstacle overlapping the band horizontally reaches into the
    /// clearance directly above it (or overlaps it), placing the heading only
    /// <see cref="AnchorClearance"/> above the band would put it inside that obstacle.
    /// Every such obstacle gets folded into the band's box (same union rule as
    /// <see cref="ResolveGroupAnchorBox"/>), iterating until no further obstacle
    /// qualifies, so the final band clears the whole stack above it.</summary>
    private static Box2L ExpandGroupAnchorBoxAboveObstacles(Box2L memberUnionBox, List<Box2L> obstacles)
    {
        Box2L box = memberUnionBox;
        var absorbed = new HashSet<int>();
        while (true)
        {
            var newlyAbsorbed = new List<int>();
            for (var i = 0; i < obstacles.Count; i++)
            {
                if (absorbed.Contains(i))
                {
                    continue;
                }

                Box2L obstacle = obstacles[i];
                // An obstacle qualifies if its bottom reaches into the AnchorClearance band above
                // the current box, it does not start below the box, and it shares X extent with
                // the box. Growing the box can bring more obstacles into range, hence the loop.
                var ySpanReaches = obstacle.Bottom >= box.Position.Y - AnchorClearance;
                var notBelow = obstacle.Position.Y <= box.Bottom;
                var xOverlaps = obstacle.Position.X < box.Right && obstacle.Right > box.Position.X;
                if (ySpanReaches && notBelow && xOverlaps)
                {
                    newlyAbsorbed.Add(i);
                }
            }

            if (newlyAbsorbed.Count == 0)
            {
                break;
            }

            foreach (var i in newlyAbsorbed)
            {
                absorbed.Add(i);
            }

            box = Union(new[] { box }.Concat(newlyAbsorbed.Select(i => obstacles[i])));
        }

        // If nothing was absorbed above the members, the union top is unchanged and the box is
        // returned as is.
        if (box.Position.Y >= memberUnionBox.Position.Y)
        {
            return box;
        }

        // The top is moved down by AnchorClearance so that PlaceOne, which subtracts
        // AnchorClearance again, puts the heading exactly at the top of the highest absorbed
        // obstacle. The box's bottom edge stays where it was.
        long paddedY = box.Position.Y + AnchorClearance;
        return new Box2L(new Vector2L(box.Position.X, paddedY), new Vector2L(box.Size.X, box.Bottom - paddedY));
    }

    private static bool IsSupersededByGroup(
        string anchor,
        HashSet<string> coveredBlockIds,
        Dictionary<string, IReadOnlyList<string>> blockRefDes)
    {
        if (coveredBlockIds.Contains(anchor))
        {
            return true;
        }

        foreach (var hintBlockId in coveredBlockIds)
        {
            // A heading anchored directly to a refdes is also superseded when that part belongs to
            // a covered block.
            if (blockRefDes.TryGetValue(hintBlockId, out var members) && members.Contains(anchor, StringComparer.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static Box2L Union(IEnumerable<Box2L> boxes)
    {
        using IEnumerator<Box2L> e = boxes.GetEnumerator();
        if (!e.MoveNext())
        {
            // Callers only pass non-empty sets: the placedBoxes groups, the found lists checked
            // for zero, and the band with its absorbed obstacles.
            throw new ArgumentException("must contain at least one box", nameof(boxes));
        }

        Box2L first = e.Current;
        long minX = first.Position.X;
        long minY = first.Position.Y;
        long maxX = first.Right;
        long maxY = first.Bottom;
        while (e.MoveNext())
        {
            Box2L box = e.Current;
            minX = Math.Min(minX, box.Position.X);
            minY = Math.Min(minY, box.Position.Y);
            maxX = Math.Max(maxX, box.Right);
            maxY = Math.Max(maxY, box.Bottom);
        }

        return new Box2L(new Vector2L(minX, minY), new Vector2L(maxX - minX, maxY - minY));
    }
}
