using System.IO;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Connectivity;
using TorlaVo.Core.Model.Layers;
using PradstackDrillProps = TorlaVo.Core.Model.Padstack.DrillProps;
using PradstackPadDrillShape = TorlaVo.Core.Model.Padstack.PadDrillShape;
using PradstackPadMountType = TorlaVo.Core.Model.Padstack.PadMountType;
using PradstackPadShape = TorlaVo.Core.Model.Padstack.PadShape;
using PradstackShapeProps = TorlaVo.Core.Model.Padstack.ShapeProps;
using PradstackZoneConnection = TorlaVo.Core.Model.Padstack.ZoneConnection;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    /// <summary>
    /// Adds a <c>GND</c> copper pour over the layout's bounding rectangle on every signal copper
    /// layer of the resolved physical stackup. Nothing is added when the board has no GND net or
    /// the stackup names no copper layer; a copper row that is not a named signal layer is rejected.
    /// </summary>
    private static void AddContractZones(Board board, Dictionary<string, int> netCodes, BoardLayout layout, TorlaVo.AI.Ir.BoardDesign design, TorlaVo.AI.Ir.Synthesis.Stackup.ResolvedPhysicalStackupContract physicalStackupContract)
    {
        if (!netCodes.TryGetValue(NetGnd, out int gndCode))
        {
            return;
        }
        // The pour covers every copper layer of the physical stack.
        LayerSet layers = LayerSet.Empty;
        foreach (var row in physicalStackupContract.CopperRows)
        {
            // Schema-v1 physical output has no inner/internal-plane notion.
            if (row.CopperRole != LayerRole.Signal || row.BoardLayer is not { } layer)
            {
                // Any copper row that is not a signal layer, or that has no board layer, stops
                // generation rather than being skipped.
                throw new InvalidOperationException("Schema-v1 generated physical stacks may contain only named signal copper layers.");
            }

            layers = layers.With(layer);
        }
        if (layers.IsEmpty)
        {
            return;
        }
        // A per-net override for GND wins. Otherwise pads join the pour through thermal relief
        // spokes.
        var padConnection = design.ZoneConnectionOverrides.TryGetValue(NetGnd, out var connection)
            ? connection : PradstackZoneConnection.ThermalRelief;
        board.Zones.Add(BuildGroundZone(gndCode, layers, layout, padConnection));
        // Zones[^1] is the zone just added; putting it in FileOrderedItems as well makes it part
        // of the serialized file order.
        board.FileOrderedItems.Add(board.Zones[^1]);
    }

    /// <summary>One ground copper zone: an axis-aligned 4-point rectangle over the bounding box
    /// of the layout's points.</summary>
    private static Zone BuildGroundZone(
        int gndCode,
                               LayerSet layers,
        BoardLayout layout,
        PradstackZoneConnection padConnection) => new()
        {
            NetCode = gndCode,
            Layers = layers,
            FillMode = ZoneFillMode.Solid,
            PadConnection = padConnection,
            MinThickness = ZoneMinThicknessNm,
            ThermalSpokeWidth = 250_000,
            ThermalGap = 250_000,
            Clearance = 0,
            HasExplicitClearance = true,
            IslandRemovalMode = ZoneIslandRemovalMode.Always,
            Priority = 0,
            HasExplicitFill = true,
            HasExplicitConnectPads = true,
            Outlines =
            {
                new List<Vector2L>
                {
                    // The four corners run from the minimum to the maximum of the layout points,
                    // so the pour covers the whole bounding box even for a non-rectangular
                    // outline. Points must be non-empty, or Min throws.
                    new Vector2L(layout.Points.Min(p => p.Item1), layout.Points.Min(p => p.Item2)),
                    new Vector2L(layout.Points.Max(p => p.Item1), layout.Points.Min(p => p.Item2)),
                    new Vector2L(layout.Points.Max(p => p.Item1), layout.Points.Max(p => p.Item2)),
                    new Vector2L(layout.Points.Min(p => p.Item1), layout.Points.Max(p => p.Item2)),
                },
            },
        };

    /// <summary>
    /// Places GND stitching vias on the default board layout: one beside each surface-mount
    /// ground pad, a row along the perimeter, and a sparse interior grid.
    /// </summary>
    internal static GroundStitchingSummary AddGroundStitchingVias(
        Board board,
        Dictionary<string, int> netCodes) => AddGroundStitchingVias(board, netCodes, ArduinoUnoLayout(), synthesized: false);

    private static GroundStitchingSummary AddGroundStitchingVias(
            Board board,
        Dictionary<string, int> netCodes,
        BoardLayout layout,
        bool synthesized)
    {
        if (!netCodes.TryGetValue(NetGnd, out int gndCode))
        {
            // With no GND net, no pass runs and every count is zero.
            return new GroundStitchingSummary(0, 0, 0, 0);
        }

        // The synthesized layout uses a 9 mm perimeter pitch and the default layout 5 mm. The grid
        // pitch switches the same way.
        long perimeterPitchNm = synthesized ? 9_000_000 : 5_000_000;
        long @gridPitchNm = synthesized ? SynthInsuranceGridPitchNm : InsuranceGridPitchNm;
        var context = new StitchingContext(board, gndCode, layout, perimeterPitchNm, @gridPitchNm);

        // Pad vias go first so the perimeter and grid passes see them through HasViaWithin and
        // skip slots they already cover. Reordering these calls changes how many vias each pass
        // places.
        var (padVia, skippedPads) = AddPadStitchingVias(context);
        int perimeterVia = AddPerimeterStitchingVias(context);
        int gridVia = AddInsuranceGridVias(context);
        var summary = new GroundStitchingSummary(padVia, perimeterVia, gridVia, skippedPads);
        s_log.Information(
            "Targeted GND stitching placed {TotalVias} via(s): {PadVias} per-pad, {PerimeterVias} perimeter, {GridVias} insurance-grid; {SkippedPads} SMD GND pad(s) had no collision-free slot.",
            summary.TotalVias,
            padVia,
            perimeterVia,
            gridVia,
            skippedPads);
        return summary;
    }

    /// <summary>
    /// Anchors ground pour regions that no via reaches. A copy of the board is reparsed and
    /// filled; for every GND fill region without an island flag or a via inside it, a stitching
    /// via is placed at the region's most interior point when that point is clear of foreign
    /// copper, of other vias and of via keepouts. Returns the number of vias placed.
    /// </summary>
    internal static int AnchorStrandedGroundPourRegions(Board board)
    {
        // The net's code is the board's own; nothing to anchor until the pour exists.
        int gndCode = board.Nets.All.FirstOrDefault(net => string.Equals(net.Name, NetGnd, StringComparison.Ordinal))?.NetCode ?? 0;
        // A net code of 0 means the board has no GND net. A GND net with no non-rule-area zone has
        // no pour to anchor.
        if (gndCode == 0 || !board.Zones.Any(zone =>
            !zone.IsRuleArea && zone.NetCode == gndCode))
        {
            return 0;
        }

        // Fill a reparsed copy so the board itself keeps its unfilled zones.
        Board filled;
        try
        {
            filled = KicadPcbParser.Parse(KicadPcbSerializer.Serialize(board));
            ZoneFiller.FillAllZones(filled);
        }
        catch (Exception error)
            when (error is InvalidDataException or FormatException or IOException)
        {
            // A document that does not reload has no fill to measure.
            Serilog.Log.Warning(
                error,
                "Ground pour regions could not be measured; leaving the pour as routed.");
            // Only reload and format errors are caught. Any other exception from parsing or
            // filling propagates.
            return 0;
        }

        // 0.4 mm is half the 0.8 mm via ring, so a chosen point keeps the whole via ring inside
        // the fill region.
        long halfErodeNm = 400_000;
        var copperLayers = board.LayerOrder.Where(layer => layer.IsCopperLayer()).ToList();
        int dots = 0;
        foreach (var zone in filled.Zones.Where(zone => !zone.IsRuleArea && zone.NetCode == gndCode))
        {
            foreach (var (layer, polygons) in zone.FilledPolygons)
            {
                for (int regionIndex = 0; regionIndex < polygons.Count; regionIndex++)
                {
                    var region = polygons[regionIndex];
                    // Skip slivers, islands, and regions a via already reaches.
                    if (region.Count < 3
                        || zone.IslandIndices.Contains((layer, regionIndex))
                        || filled.Vias.Exists(via => PourRegionContains(region, via.Position)))
                    {
                        continue;
                    }
                    var center = MostInteriorPourPoint(region, halfErodeNm);
                    if (!center.HasValue
                        || !ClearOfForeignCopper(board, gndCode, center.GetValueOrDefault())
                        || board.Vias.Exists(via => WithinSpacing(via.Position, center.GetValueOrDefault(), 1_000_000))
                        || ForbidsViasAt(board, center.GetValueOrDefault()))
                    {
                        continue;
                    }
                    var via = BuildStitchingVia(center.GetValueOrDefault(), gndCode, copperLayers);
                    board.Vias.Add(via);
                    board.FileOrderedItems.Add(via);
                    dots++;
                }
            }
        }
        return dots;
    }

    /// <summary>True when no track, via or pad of another net comes within the via's half ring
    /// plus the board's minimum copper clearance (0.2 mm when unset) of the point.</summary>
    private static bool ClearOfForeignCopper(Board board, int gndCode, Vector2L point)
    {
        long halfRingNm = 400_000;
        long requirementNm = board.Setup.MinCopperClearance > 0 ? board.Setup.MinCopperClearance : 200_000;
        foreach (var track in board.Tracks)
        {
            // For a 0.25 mm track with the 0.2 mm default, clearance is 0.4 + 0.125 + 0.2 = 0.725
            // mm from the track centreline. Distances are compared squared as doubles to avoid a
            // square root and long overflow.
            long clearance = halfRingNm + track.Width / 2 + requirementNm;
            if (track.NetCode != gndCode
                && SegmentGeometry.SquaredPointToSegmentDistance(point, track.Start, track.End)
                    < (double)clearance * clearance)
            {
                return false;
            }
        }
        foreach (var via in board.Vias)
        {
            // Without a drill entry this uses 0.8 mm. With the 0.2 mm default the budget is then
            // 0.4 + 0.8 + 0.2 = 1.4 mm centre to centre.
            long clearance = halfRingNm + (via.Padstack.Drill?.Size.X ?? 800_000) + requirementNm;
            if (via.NetCode != gndCode && WithinSpacing(via.Position, point, clearance))
            {
                return false;
            }
        }
        foreach (var footprint in board.Footprints)
        {
            foreach (var pad in footprint.Pads.Where(pad => pad.NetCode != gndCode))
            {
                var padCenter = ZoneFiller.PadWorldPosition(pad, footprint);
                var (halfX, halfY) = PadCopperHalfExtent(pad, board);
                // Distance from the point to the pad's copper rectangle.
                double deltaX = Math.Max(0, Math.Abs(point.X - padCenter.X) - halfX);
                double deltaY = Math.Max(0, Math.Abs(point.Y - padCenter.Y) - halfY);
                long budget = halfRingNm + requirementNm;
                if (deltaX * deltaX + deltaY * deltaY < (double)budget * budget)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>A pad's copper half-extents: the widest copper shape across the board's copper
    /// layers, or 0.5 mm each way when the pad declares no copper shape.</summary>
    private static (long X, long Y) PadCopperHalfExtent(Pad pad, Board board)
    {
        long sizeX = 0, sizeY = 0;
        foreach (var layer in board.LayerOrder.Where(value => value.IsCopperLayer()))
        {
            var props = pad.Padstack.GetCopperProps(layer);
            if (props is null)
            {
                continue;
            }
            sizeX = Math.Max(sizeX, props.Shape.Size.X / 2);
            sizeY = Math.Max(sizeY, props.Shape.Size.Y / 2);
        }
        // A pad with no copper on any board copper layer is treated as a 1 mm square, so it still
        // blocks nearby vias.
        return sizeX == 0 && sizeY == 0 ? (500_000, 500_000) : (sizeX, sizeY);
    }

    /// <summary>True when a board or footprint rule area that forbids vias contains the point.</summary>
    private static bool ForbidsViasAt(Board board, Vector2L point) => board.Zones
        .Concat(board.Footprints.SelectMany(footprint => footprint.Zones))
        .Where(zone => zone.IsRuleArea && zone.KeepoutNoVias)
        .Any(zone => zone.Outlines.Any(outline =>
            outline.Count >= 3 && PourRegionContains(outline, point)));

    private static bool WithinSpacing(Vector2L first, Vector2L second, long spacing)
    {
        double deltaX = first.X - second.X;
        double deltaY = first.Y - second.Y;
        return deltaX * deltaX + deltaY * deltaY < (double)spacing * spacing;
    }

    /// <summary>
    /// The interior point of a pour polygon farthest from its boundary: a coarse grid search over
    /// the bounding box followed by hill-climbing with halving steps. Null when the region is
    /// narrower than twice <paramref name="required"/> or no interior point keeps that clearance.
    /// </summary>
    private static Vector2L? MostInteriorPourPoint(List<Vector2L> region, long required)
    {
        long minX = region.Min(point => point.X), maxX = region.Max(point => point.X);
        long minY = region.Min(point => point.Y), maxY = region.Max(point => point.Y);
        // A region whose bounding box is narrower than 2 × required on either axis cannot hold a
        // point that far from every edge, so the search is skipped.
        if (maxX - minX < 2 * required || maxY - minY < 2 * required)
        {
            return null;
        }
        // 48 steps per axis: a 24 mm wide region gives a 0.5 mm step. Max(1, …) keeps the step
        // above zero for tiny regions so the loops end. Starting one step in and stopping before
        // max keeps samples off the box edges.
        long stepX = Math.Max(1, (maxX - minX) / 48), stepY = Math.Max(1, (maxY - minY) / 48);
        Vector2L? best = null;
        long bestClearance = 0;
        for (long x = minX + stepX; x < maxX; x += stepX)
        {
            for (long y = minY + stepY; y < maxY; y += stepY)
            {
                var point = new Vector2L(x, y);
                if (!PourRegionContains(region, point))
                {
                    continue;
                }
                long clearance = PourBoundaryClearance(region, point);
                if (clearance > bestClearance)
                {
                    bestClearance = clearance;
                    best = point;
                }
            }
        }
        if (best is not { } center)
        {
            return null;
        }
        // Refinement halves the step until it is 1 µm or less. From a 0.5 mm coarse step it tries
        // 250, 125, 62.5 µm and so on. Each move only climbs to strictly better clearance, so it
        // stops at a local maximum.
        for (long step = Math.Max(stepX, stepY) / 2; step > 1000; step /= 2)
        {
            foreach (var candidate in NeighbourPoints(center, step))
            {
                if (!PourRegionContains(region, candidate))
                {
                    continue;
                }
                long clearance = PourBoundaryClearance(region, candidate);
                if (clearance > bestClearance)
                {
                    bestClearance = clearance;
                    center = candidate;
                }
            }
        }
        // A point is returned only when it keeps at least the required clearance from the
        // boundary.
        return bestClearance < required ? null : center;
    }

    private static IEnumerable<Vector2L> NeighbourPoints(Vector2L centre, long step) =>
        [
            new(centre.X + step, centre.Y), new(centre.X - step, centre.Y),
            new(centre.X, centre.Y + step), new(centre.X, centre.Y - step),
            new(centre.X + step, centre.Y + step), new(centre.X - step, centre.Y + step),
            new(centre.X + step, centre.Y - step), new(centre.X - step, centre.Y - step),
        ];

    private static long PourBoundaryClearance(List<Vector2L> region, Vector2L point)
    {
        long squared = long.MaxValue;
        for (int index = 0; index < region.Count; index++)
        {
            squared = Math.Min(squared, (long)SegmentGeometry.SquaredPointToSegmentDistance(
                point, region[index], region[(index + 1) % region.Count]));
        }
        // The square root is truncated to whole nanometres. region must have at least one point,
        // or the result stays at long.MaxValue.
        return (long)Math.Sqrt(squared);
    }

    private static bool PourRegionContains(List<Vector2L> region, Vector2L point)
    {
        bool inside = false;
        // Even-odd ray cast toward +X: each edge that straddles the point's Y and lies to its
        // right flips the state. Points exactly on an edge may land either way.
        for (int index = 0, previous = region.Count - 1; index < region.Count; previous = index++)
        {
            // The straddle test guarantees the two Y values differ, so the division below is never
            // by zero.
            if ((region[index].Y > point.Y) != (region[previous].Y > point.Y)
                && point.X < (region[previous].X - region[index].X) * (double)(point.Y - region[index].Y)
                    / (region[previous].Y - region[index].Y) + region[index].X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    private static Via BuildStitchingVia(Vector2L position, int gndCode, IReadOnlyList<LayerId> copperLayers)
    {
        var via = new Via
        {
            Position = position,
            ViaType = ViaType.Through,
            TopLayer = LayerId.FCu,
            BottomLayer = LayerId.BCu,
            Layer = LayerId.FCu,
            NetCode = gndCode,
        };
        var padstackLayers = LayerSet.Empty;
        foreach (var layer in copperLayers)
        {
            padstackLayers = padstackLayers.With(layer);
        }
        // The via's padstack covers every copper layer in board order, each with a 0.8 mm circular
        // pad, around a 0.4 mm drill.
        via.Padstack.Layers = padstackLayers;
        foreach (var layer in copperLayers)
        {
            via.Padstack.CopperLayers[layer] = new CopperLayerProps
            {
                Shape = new PradstackShapeProps
                {
                    Shape = PradstackPadShape.Circle,
                    Size = new Vector2L(800_000, 800_000),
                },
            };
        }
        via.Padstack.Drill = new PradstackDrillProps
        {
            Shape = PradstackPadDrillShape.Circle,
            Size = new Vector2L(400_000, 400_000),
        };
        return via;
    }

    /// <summary>
    /// Places one stitching via beside each surface-mount GND pad that has no via within 2 mm,
    /// trying a ring of slots 1 mm and then 2 mm beyond the pad's copper. Returns the vias placed
    /// and the pads for which no slot was free.
    /// </summary>
    private static (int PlacedVias, int SkippedPads) AddPadStitchingVias(StitchingContext context)
    {
        int placedVias = 0, skippedPads = 0;
        foreach (var footprint in context.Board.Footprints)
        {
            foreach (var pad in footprint.Pads.Where(pad => pad.NetCode == context.GndCode))
            {
                if (!IsSurfaceMountPad(pad))
                {
                    continue;
                }
                var center = pad.AbsolutePosition;
                // A pad with any via within 2 mm already counts as stitched and gets none of its
                // own.
                if (context.HasViaWithin(center, 2_000_000))
                {
                    continue;
                }
                long padRadius = PadCopperBoundingRadius(pad);
                // A ring 1 mm beyond the pad's copper first, then one 2 mm beyond.
                if (TryPlaceRingVia(context, center, padRadius + 1_000_000)
                    || TryPlaceRingVia(context, center, padRadius + 2_000_000))
                {
                    placedVias++;
                    continue;
                }
                skippedPads++;
                s_log.Information(
                    "No collision-free stitch-via slot next to SMD GND pad {Reference} pad {PadNumber} at ({XMm:0.##}, {YMm:0.##}) mm; the pour still reaches it on its own layer.",
                    footprint.Reference,
                    pad.Number,
                    center.X / 1_000_000.0,
                    center.Y / 1_000_000.0);
            }
        }
        return (placedVias, skippedPads);
    }

    private static bool TryPlaceRingVia(StitchingContext context, Vector2L padCenter, long @ringRadius)
    {
        const int slots = 8;
        for (int slot = 0; slot < slots; slot++)
        {
            // Eight slots 45° apart, starting on +X. Each candidate is snapped to a 0.5 mm grid,
            // so it can sit up to 0.25 mm per axis off the ring.
            double angle = 2 * Math.PI * slot / slots;
            var candidate = new Vector2L(
                SnapToGrid(padCenter.X + (long)Math.Round(@ringRadius * Math.Cos(angle), MidpointRounding.AwayFromZero), 500_000),
                SnapToGrid(padCenter.Y + (long)Math.Round(@ringRadius * Math.Sin(angle), MidpointRounding.AwayFromZero), 500_000));
            if (context.TryPlaceVia(candidate))
            {
                return true;
            }
        }
        return false;
    }

    private static int AddPerimeterStitchingVias(StitchingContext context)
    {
        var outline = context.Outline;
        long viaPitch = context.PerimeterPitchNm;
        int placedVias = 0;
        // The first via sits half a pitch along the outline. With a 5 mm pitch vias fall at 2.5,
        // 7.5, 12.5 mm…, which keeps the gap even where the outline closes on itself.
        double targetArc = viaPitch / 2.0;
        double traversedArc = 0;
        for (int edge = 0; edge < outline.Count; edge++)
        {
            var start = new Vector2L(outline[edge].Item1, outline[edge].Item2);
            var end = new Vector2L(outline[(edge + 1) % outline.Count].Item1, outline[(edge + 1) % outline.Count].Item2);
            double edgeLength = start.DistanceTo(end);
            if (edgeLength <= 0)
            {
                continue;
            }
            double directionX = (end.X - start.X) / edgeLength;
            double directionY = (end.Y - start.Y) / edgeLength;
            // targetArc and traversedArc carry over from edge to edge, so the pitch runs
            // continuously around corners instead of restarting on each edge.
            while (targetArc <= traversedArc + edgeLength)
            {
                double alongEdge = targetArc - traversedArc;
                var edgePoint = new Vector2L(start.X + (long)Math.Round(directionX * alongEdge, MidpointRounding.AwayFromZero), start.Y + (long)Math.Round(directionY * alongEdge, MidpointRounding.AwayFromZero));
                // The edge direction rotated a quarter turn, scaled to 2 mm. Which side is inward
                // depends on the outline's winding, so the opposite side is tried when this one
                // falls outside.
                var inward = new Vector2L((long)Math.Round(-directionY * 2_000_000.0, MidpointRounding.AwayFromZero), (long)Math.Round(directionX * 2_000_000.0, MidpointRounding.AwayFromZero));
                var toward = edgePoint + inward;
                if (!IsInsideOutline(toward, outline))
                {
                    toward = edgePoint - inward;
                }
                if (IsInsideOutline(toward, outline) && !context.HasViaWithin(toward, StitchRedundancyRadiusNm) && context.TryPlaceVia(toward))
                {
                    placedVias++;
                }
                targetArc += viaPitch;
            }
            traversedArc += edgeLength;
        }
        return placedVias;
    }

    /// <summary>
    /// A sparse interior lattice over the outline's inset rectangle: the perimeter ring alone
    /// leaves the centre of a wide board without stitching. A grid cell is skipped when any
    /// earlier via sits within StitchRedundancyRadiusNm.
    /// </summary>
    private static int AddInsuranceGridVias(StitchingContext context)
    {
        var outline = context.Outline;
        long gridPitch = context.GridPitchNm;
        // The 2 mm inset matches the perimeter row's 2 mm inward offset, keeping grid vias off the
        // edge band.
        const long keepInset = 2_000_000;
        long minX = outline.Min(p => p.Item1) + keepInset;
        long minY = outline.Min(p => p.Item2) + keepInset;
        long maxX = outline.Max(p => p.Item1) - keepInset;
        long maxY = outline.Max(p => p.Item2) - keepInset;
        int placedVias = 0;
        // Cells start at the inset corner and stop at or before the far inset edge. If the outline
        // is narrower than 4 mm on an axis, no cell is tried.
        for (long y = minY; y <= maxY; y += gridPitch)
        {
            for (long x = minX; x <= maxX; x += gridPitch)
            {
                var candidate = new Vector2L(x, y);
                if (context.HasViaWithin(candidate, StitchRedundancyRadiusNm)
                    || !context.TryPlaceVia(candidate))
                {
                    continue;
                }
                placedVias++;
            }
        }
        return placedVias;
    }

    /// <summary>
    /// A surface-mount pad: one with the SMD or connector attribute.
    /// </summary>
    private static bool IsSurfaceMountPad(Pad pad) =>
        pad.Attribute is PradstackPadMountType.Smd or PradstackPadMountType.Conn;

}
