/*
 * Computes one weighted penalty score for a finished schematic, summed over every sheet
 * occurrence, and returns the raw and grid-quantized terms alongside it. The input-root overload
 * unpacks the design, ranking profile and document grid and hands them to the main Measure.
 * Measure first calls MeasureFinalState for the per-sheet paper area, occupied area, wire length,
 * bends, crossings and off-grid anchors. It then adds block spread, text shortfall, backward flow,
 * orientation inconsistency and labelled-feed charges, multiplying each by its profile weight.
 * Sums and weighted products saturate at long.MaxValue instead of wrapping.
 */
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.DesignQuality.Readability;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir;

/// <summary>
/// Pure production-sum objective over the final schematic state. The named
/// quantized terms remain available in the accepted report, but no cascading
/// lexicon participates in the metric.
/// </summary>
internal static class SchematicProductionHumanLikeMetric
{
    internal const string MetricIdentity = "schematic-production-human-like-final-state/v2";
    internal const string PaperAreaMetricIdentity =
        "schematic-production-paper-area/occurrence-sum-v1";
    internal const string OccupiedAreaMetricIdentity =
        "schematic-production-visible-occupied-area/occurrence-union-v1";
    internal const string WireEconomyMetricIdentity =
        "schematic-production-wire-manhattan-length/occurrence-sum-v1";

    /// <summary>
    /// Pulls the design snapshot, ranking profile and document grid out of the input root; a null
    /// input throws here, and the other arguments are checked by the overload it calls.
    /// </summary>
    internal static SchematicProductionHumanLikeMetricResult Measure(
        SchematicProductionInputRoot input,
        IReadOnlyList<SchematicReadabilitySheetInput> occurrences,
        SchematicReadabilityScene scene,
        SchematicProductionOccurrenceReadabilityEvaluation readability)
    {
        ArgumentNullException.ThrowIfNull(input);
        return Measure(
            input.Design,
            input.Planning.RankingProfile.Profile,
            input.Context.Document.GridIu,
            occurrences,
            scene,
            readability);
    }

    internal static SchematicProductionHumanLikeMetricResult Measure(
        BoardDesignPostprocessSnapshot design,
        HumanLikeSchematicPlanProfile profile,
        long grid,
        IReadOnlyList<SchematicReadabilitySheetInput> occurrences,
        SchematicReadabilityScene scene,
        SchematicProductionOccurrenceReadabilityEvaluation readability)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(readability);
        // The grid must be positive: DivideRoundUp and the modulo in OffGridAnchorCount divide by
        // it, so a zero grid throws once any non-zero quantity is converted.
        var finalState = MeasureFinalState(occurrences, scene, grid);
        // The page term uses the summed occupied area, not the paper area, converted to whole grid
        // squares and rounded up; with grid 100 an occupied area of 25,001 square units gives
        // ceil(25,001 / 10,000) = 3.
        long pageArea = DivideRoundUp(finalState.OccupiedAreaSquareIu, SaturatingMultiply(grid, grid));
        long wire = DivideRoundUp(finalState.WireLengthIu, grid);
        long blockSpread = BlockSpreadGridUnits(design, occurrences, grid);
        // Margin shortfall and field-owner distance are both in internal units, so their sum is
        // turned into grid steps, rounded up.
        long text = DivideRoundUp(SaturatingAdd(
            readability.AdvisoryMarginShortfallIu,
            readability.AdvisoryFieldOwnerDistanceIu), grid);
        long backward = BackwardFlowCount(profile, occurrences);
        long orientation = OrientationInconsistencyCount(design, occurrences);
        var weights = profile.Weights;
        var labelledFeed = LabelledWireableFeedMeasure.Measure(
            design, occurrences, scene, grid, weights);
        // Labelled-feed charges are summed here and added to the total unweighted, because the
        // weights are passed into that measure and applied there.
        long labelledFeedTotal = labelledFeed.Aggregate(
            0L, static (sum, feed) => SaturatingAdd(sum, feed.Charge));

        long total = 0L;
        total = AddWeighted(total, pageArea, weights.PageArea);
        total = AddWeighted(total, wire, weights.WireLength);
        total = AddWeighted(total, finalState.BendCount, weights.Bends);
        total = AddWeighted(total, finalState.CrossingCount, weights.Crossings);
        total = AddWeighted(total, finalState.OffGridAnchorCount, weights.Grid);
        total = AddWeighted(total, blockSpread, weights.BlockSpread);
        total = AddWeighted(total, text, weights.TextCollisions);
        total = AddWeighted(total, backward, weights.BackwardFlow);
        total = AddWeighted(total, orientation, weights.Orientation);
        total = SaturatingAdd(total, labelledFeedTotal);
        // Occupied area is reported no larger than total paper area; the labelled-feed count is
        // the number of charged entries, not their sum.
        return new(
            total,
            finalState.PaperAreaSquareIu,
            Math.Min(finalState.OccupiedAreaSquareIu, finalState.PaperAreaSquareIu),
            finalState.WireLengthIu,
            pageArea,
            wire,
            finalState.BendCount,
            finalState.CrossingCount,
            finalState.OffGridAnchorCount,
            blockSpread,
            text,
            backward,
            orientation,
            labelledFeed.Length,
            labelledFeedTotal);
    }

    /// <summary>
    /// Every occurrence must match a scene sheet: both sheet-path lists are sorted ordinally and
    /// compared element by element, so order may differ but duplicates must appear equally often,
    /// and an empty roster throws.
    /// </summary>
    internal static SchematicFinalStateAccumulation MeasureFinalState(
        IReadOnlyList<SchematicReadabilitySheetInput> occurrences,
        SchematicReadabilityScene scene,
        long grid)
    {
        ArgumentNullException.ThrowIfNull(occurrences);
        ArgumentNullException.ThrowIfNull(scene);
        if (occurrences.Count == 0
            || !occurrences.Select(occurrence => occurrence.SheetPath)
                .Order(StringComparer.Ordinal)
                .SequenceEqual(
                    scene.Sheets.Select(sheet => sheet.SheetPath)
                        .Order(StringComparer.Ordinal),
                    StringComparer.Ordinal))
        {
            throw new ArgumentException(
                "Human-like ranking requires the exact scene occurrence roster.", nameof(occurrences));
        }

        long paper = 0L;
        long occupied = 0L;
        long wire = 0L;
        long bends = 0L;
        long crossings = 0L;
        long offGrid = 0L;
        foreach (var occurrence in occurrences)
        {
            // Paper size comes back in millimetres; both sides are scaled by 10000 before
            // multiplying, so the sheet area is in the square units that OccupiedArea returns.
            var (width, height) = SchematicGeometry.PaperSizeMm(
                occurrence.Schematic.Paper, occurrence.Schematic.IsPortraitPaper);
            // Unlike the other sums, this product is checked, so an oversized sheet throws
            // OverflowException instead of saturating.
            long sheetArea = checked(width * 10000L * height * 10000L);
            paper = SaturatingAdd(paper, sheetArea);
            // Each sheet's occupied area is capped at its own paper area, so content spilling off
            // the page cannot count for more than the page.
            occupied = SaturatingAdd(occupied, Math.Min(sheetArea, OccupiedArea(scene, occurrence.SheetPath)));
            wire = SaturatingAdd(wire, WireLength(occurrence.Schematic.Wires));
            bends = SaturatingAdd(bends, BendCount(occurrence.Schematic.Wires));
            crossings = SaturatingAdd(crossings, CrossingCount(occurrence.Schematic.Wires));
            offGrid = SaturatingAdd(
                offGrid, OffGridAnchorCount(occurrence.Schematic, grid));
        }
        return new(paper, occupied, wire, bends, crossings, offGrid);
    }

    /// <summary>
    /// Returns the area of one rectangle enclosing every body envelope, text ink envelope and wire
    /// capsule on the sheet, so gaps between items count as occupied; a sheet with none of these
    /// gives 0.
    /// </summary>
    private static long OccupiedArea(
        SchematicReadabilityScene scene, string sheetPath)
    {
        var boxes = new List<Box2L>();
        boxes.AddRange(scene.Bodies.Where(body =>
                body.Key.SheetPath.Equals(sheetPath, StringComparison.Ordinal))
            .Select(body => body.Envelope));
        boxes.AddRange(scene.Texts.Where(text =>
                text.Key.SheetPath.Equals(sheetPath, StringComparison.Ordinal))
            .Select(text => text.InkEnvelope));
        boxes.AddRange(scene.Wires.Where(wire =>
                wire.Key.SheetPath.Equals(sheetPath, StringComparison.Ordinal))
            .Select(wire => CapsuleEnvelope(wire.Capsule)));
        if (boxes.Count == 0)
        {
            return 0L;
        }

        long left = boxes.Min(static box => box.Position.X);
        long top = boxes.Min(static box => box.Position.Y);
        long right = boxes.Max(static box => box.Right);
        long bottom = boxes.Max(static box => box.Bottom);
        return SaturatingMultiply(Math.Max(0L, right - left), Math.Max(0L, bottom - top));
    }

    /// <summary>
    /// Grows the segment's bounding box by half the diameter, rounded up, on every side; start
    /// (0,0), end (100,0) and diameter 5 give radius 3 and a box at (-3,-3) of size 106 by 6.
    /// </summary>
    private static Box2L CapsuleEnvelope(SchematicReadabilityCapsule capsule)
    {
        long radius = DivideRoundUp(capsule.DiameterIu, 2L);
        long left = Math.Min(capsule.Start.X, capsule.End.X) - radius;
        long top = Math.Min(capsule.Start.Y, capsule.End.Y) - radius;
        long right = Math.Max(capsule.Start.X, capsule.End.X) + radius;
        long bottom = Math.Max(capsule.Start.Y, capsule.End.Y) + radius;
        return new(new(left, top), new(right - left, bottom - top));
    }

    /// <summary>
    /// Sums |dx| + |dy| per wire; this is the true length for axis-aligned wires, while a diagonal
    /// wire counts both legs.
    /// </summary>
    private static long WireLength(List<SchWire> wires)
    {
        long length = 0;
        foreach (var wire in wires)
        {
            length = SaturatingAdd(length, SaturatingAdd(
                AbsDifference(wire.Start.X, wire.End.X),
                AbsDifference(wire.Start.Y, wire.End.Y)));
        }
        return length;
    }

    private static long BendCount(List<SchWire> wires)
    {
        // A packed endpoint can touch several segments. Count each perpendicular
        // wire pair once so a shared bend cannot grow with its touching fan-in.
        long count = 0;
        for (int left = 0; left < wires.Count; left++)
        {
            // A wire counts as horizontal only when its Y values are equal; zero-length wires
            // count as horizontal, while vertical and diagonal wires both fall on the other side.
            bool leftHorizontal = wires[left].Start.Y == wires[left].End.Y;
            for (int right = left + 1; right < wires.Count; right++)
            {
                bool rightHorizontal = wires[right].Start.Y == wires[right].End.Y;
                // Three wires meeting at one point, two horizontal and one vertical, give two
                // bends: one for each horizontal-vertical pair.
                if (leftHorizontal != rightHorizontal && SharesEndpoint(wires[left], wires[right]))
                {
                    count = SaturatingAdd(count, 1);
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Each unordered pair of wires on the sheet is tested once, n(n-1)/2 tests for n wires; what
    /// qualifies as a proper crossing is decided by CrossingGeometry.
    /// </summary>
    private static long CrossingCount(List<SchWire> wires)
    {
        long count = 0;
        for (int left = 0; left < wires.Count; left++)
        {
            for (int right = left + 1; right < wires.Count; right++)
            {
                if (CrossingGeometry.TryGetProperCrossing(
                    wires[left], wires[right], out _))
                {
                    count = SaturatingAdd(count, 1);
                }
            }
        }
        return count;
    }

    private static long OffGridAnchorCount(Schematic schematic, long grid)
    {
        var anchors = schematic.Symbols.Select(static symbol => symbol.Position)
            .Concat(schematic.Wires.SelectMany(static wire =>
                new[] { wire.Start, wire.End }))
            .Concat(schematic.Labels.Select(static label => label.Position))
            .Concat(schematic.GlobalLabels.Select(static label => label.Position))
            .Concat(schematic.HierarchicalLabels.Select(static label => label.Position))
            .Concat(schematic.Junctions.Select(static junction => junction.Position))
            .Concat(schematic.NoConnects.Select(static noConnect => noConnect.Position));
        // An anchor is off grid when either coordinate is not a multiple of the grid; C# remainder
        // keeps the sign, so -100 passes and -50 fails with grid 100. Shared wire endpoints are
        // counted once per wire.
        return anchors.LongCount(anchor => anchor.X % grid != 0L || anchor.Y % grid != 0L);
    }

    private static long BlockSpreadGridUnits(
        BoardDesignPostprocessSnapshot design,
        IReadOnlyList<SchematicReadabilitySheetInput> occurrences,
        long grid)
    {
        // Keeps only references placed exactly once across all occurrences; a reference that
        // repeats has no single position and is dropped.
        var byReference = occurrences
            .SelectMany(static occurrence => occurrence.Schematic.Symbols)
            .Where(static symbol => !string.IsNullOrEmpty(symbol.Reference))
            .GroupBy(static symbol => symbol.Reference, StringComparer.Ordinal)
            .Where(static group => group.Count() == 1)
            .ToDictionary(static group => group.Key, static group => group.Single(), StringComparer.Ordinal);
        long spread = 0;
        foreach (var block in design.Parts
            .Where(static part => !string.IsNullOrWhiteSpace(part.BlockInstance))
            .GroupBy(static part => part.BlockInstance, StringComparer.Ordinal))
        {
            var points = block.Where(part => byReference.ContainsKey(part.RefDes))
                .Select(part => byReference[part.RefDes].Position).ToArray();
            // A block with fewer than two uniquely placed parts has no spread.
            if (points.Length < 2)
            {
                continue;
            }
            // Adds the bounding-box width and height of the block's symbol positions; (0,0) and
            // (300,100) with grid 100 give 400, then 4 grid units.
            long horizontal = SaturatingAdd(
                AbsDifference(points.Min(static point => point.X), points.Max(static point => point.X)),
                AbsDifference(points.Min(static point => point.Y), points.Max(static point => point.Y)));
            spread = SaturatingAdd(spread, DivideRoundUp(horizontal, grid));
        }
        return spread;
    }

    private static long BackwardFlowCount(
        HumanLikeSchematicPlanProfile profile,
        IReadOnlyList<SchematicReadabilitySheetInput> occurrences)
    {
        // Same unique-reference map as in BlockSpreadGridUnits, so repeated references are treated
        // as unplaced.
        var byReference = occurrences
            .SelectMany(static occurrence => occurrence.Schematic.Symbols)
            .Where(static symbol => !string.IsNullOrEmpty(symbol.Reference))
            .GroupBy(static symbol => symbol.Reference, StringComparer.Ordinal)
            .Where(static group => group.Count() == 1)
            .ToDictionary(static group => group.Key, static group => group.Single(), StringComparer.Ordinal);
        // An edge counts as backward when its source lies strictly right of its sink; equal X is
        // not backward, and an edge whose source or sink is not uniquely placed is also counted.
        return profile.FlowEdges.LongCount(edge =>
            !byReference.TryGetValue(edge.SourceReference, out var source) ||
            !byReference.TryGetValue(edge.SinkReference, out var sink) ||
            source.Position.X > sink.Position.X);
    }

    private static long OrientationInconsistencyCount(
        BoardDesignPostprocessSnapshot design,
        IReadOnlyList<SchematicReadabilitySheetInput> occurrences)
    {
        // ToDictionary throws ArgumentException if the design repeats a RefDes.
        var blockByReference = design.Parts.ToDictionary(
            static part => part.RefDes, static part => part.BlockInstance, StringComparer.Ordinal);
        return occurrences.SelectMany(static occurrence => occurrence.Schematic.Symbols)
            .Where(symbol => blockByReference.ContainsKey(symbol.Reference))
            .GroupBy(symbol => (symbol.LibId, Block: blockByReference[symbol.Reference]))
            .Sum(group =>
            {
                // Every symbol not in the most common orientation of its group adds one; five
                // symbols, three at 0 and two at 90, add 2.
                int dominant = group.GroupBy(symbol => NormalizeOrientation(symbol.Orientation))
                    .Max(orientations => orientations.Count());
                return (long)group.Count() - dominant;
            });
    }

    private static int NormalizeOrientation(double orientation)
    {
        // Rounds to the nearest whole degree, using banker's rounding, then wraps into 0..359; -90
        // becomes 270, 450 becomes 90, and 359.6 becomes 0.
        int normalized = (int)Math.Round(orientation) % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    private static bool SharesEndpoint(SchWire first, SchWire second)
        => first.Start == second.Start || first.Start == second.End
            || first.End == second.Start || first.End == second.End;

    private static long AbsDifference(long left, long right)
    {
        // Subtracting in Int128 keeps even long.MinValue against long.MaxValue exact before the
        // result is clamped to long.MaxValue.
        var value = Int128.Abs((Int128)left - right);
        return value >= long.MaxValue ? long.MaxValue : (long)value;
    }

    /// <summary>
    /// Ceiling division for a positive divisor and non-negative value: 1 and 100 over 100 give 1,
    /// 101 gives 2, and 0 stays 0.
    /// </summary>
    private static long DivideRoundUp(long value, long divisor)
        => value == 0L ? 0L : 1L + ((value - 1L) / divisor);

    private static long AddWeighted(long total, long value, int weight)
        => SaturatingAdd(total, SaturatingMultiply(value, weight));

    /// <summary>
    /// The product is formed in BigInteger so it cannot wrap, then clamped only at long.MaxValue.
    /// </summary>
    private static long SaturatingMultiply(long left, long right)
    {
        var value = new System.Numerics.BigInteger(left) * right;
        return value >= long.MaxValue ? long.MaxValue : (long)value;
    }

    /// <summary>
    /// Compares before adding, so for the non-negative operands used here an overflowing sum
    /// returns long.MaxValue instead of wrapping.
    /// </summary>
    private static long SaturatingAdd(long left, long right)
        => left <= long.MaxValue - right ? left + right : long.MaxValue;
}
