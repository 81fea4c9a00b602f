using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Intent.Board;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    /// <summary>
    /// Builds an anchor center for each placed part, and returns the content box that the anchors
    /// were sized against. Region blocks come first, then edge connectors, and then defaults only
    /// for the hub, connectors and regulators still left unanchored. Repel hints run last, so they
    /// shift whatever the earlier steps chose.
    /// </summary>
    private static (Dictionary<string, (long X, long Y)> Anchors, (long Left, long Top, long Width, long Height) Box)
        BuildIntentAwareRoleAnchors(
            BoardLayout layout,
            ReconciledBoardIntent intent,
            List<(string InstanceId, IReadOnlyList<DesignPart> Parts)> blocks,
            List<DesignPart> connectors,
            DesignPart hub,
            List<DesignPart> regulators,
            Dictionary<string, (long W, long H)> extentByRef,
            long partMarginNm)
    {
        // The content area is inset 9 mm on the left and right. The top and bottom use the
        // user-area constants instead. Clamps further down keep anchors inside these bounds, not
        // inside the grid box.
        long contentLeft = layout.MinX + 9000000, contentRight = layout.MaxX - 9000000;
        long contentTop = layout.MinY + UserAreaTopNm, contentBottom = layout.MaxY - UserMarginNm;
        // Floored at 1 nm so that a board narrower than its insets still gives a positive width
        // and height to the grid geometry.
        long contentW = Math.Max(contentRight - contentLeft, 1), contentH = Math.Max(contentBottom - contentTop, 1);

        Dictionary<string, (long X, long Y)> anchors = new(StringComparer.Ordinal);
        Dictionary<string, IReadOnlyList<DesignPart>> byInstance = blocks.ToDictionary(b => b.InstanceId, b => b.Parts, StringComparer.Ordinal);

        // Footprint area grown by the margin on every side. For example, a 2×1 mm part with a 0.5
        // mm margin counts as 3×2 = 6 mm². A ref with no known extent still counts as the margin
        // square alone.
        double UsableSideArea(string refDes)
        {
            (long w, long h) = extentByRef.TryGetValue(refDes, out (long W, long H) e) ? (e.W, e.H) : (0, 0);
            return (w + 2 * partMarginNm) * (h + 2 * partMarginNm);
        }

        (BoardRegionGridGeometry.GridBox box, var cellCenterPx) = BoardRegionGridGeometry.ComputeContentBox(intent.Regions, UsableSideArea, blocks.Sum(blk => blk.Parts.Sum(p => UsableSideArea(p.RefDes))), contentLeft, contentTop, contentW, contentH);
        long contentL = box.Left, contentTp = box.Top, contentWide = box.Width, contentHigh = box.Height;

        (long X, long Y) AtBoxFraction(double fx, double fy) => (contentL + (long)(contentWide * fx), contentTp + (long)(contentHigh * fy));

        foreach (BoardRegionAssignment asg in intent.Regions)
        {
            (long cx, long cy) = cellCenterPx[(asg.GridRow, asg.GridCol)];
            // Throws if a region names a block that has no entry in blocks. Every part of a block
            // shares the single cell center, and the Repel pass is what separates the blocks
            // later.
            foreach (DesignPart part in byInstance[asg.BlockId])
            {
                anchors[part.RefDes] = (cx, cy);
            }
        }

        foreach (var edgeGroup in intent.ConnectorEdges.GroupBy(a => a.Edge))
        {
            // The number of connectors sharing this edge. Each connector is spread along the edge
            // by its rank out of n.
            int n = edgeGroup.Count();
            foreach (ConnectorEdgeAssignment a in edgeGroup)
            {
                (long w, long h) = extentByRef.TryGetValue(a.RefDes, out (long W, long H) e) ? (e.W, e.H) : (0, 0);
                // A plain set, so an edge assignment overrides any region anchor that the same ref
                // already received.
                anchors[a.RefDes] = BoardRegionGridGeometry.ConnectorEdgeAnchor(a.Edge, a.RankAlongEdge, n, box, w, h, partMarginNm, contentLeft, contentTop, contentRight, contentBottom);
            }
        }

        (long X, long Y) connectorDefault = AtBoxFraction(0.22, 0.1), hubDefault = AtBoxFraction(0.7, 0.4), regulatorDefault = AtBoxFraction(0.26, 0.55);
        // TryAdd keeps any anchor set earlier and supplies a box-fraction default only for parts
        // still missing one.
        anchors.TryAdd(hub.RefDes, hubDefault);
        foreach (DesignPart c in connectors)
        {
            anchors.TryAdd(c.RefDes, connectorDefault);
        }

        foreach (DesignPart r in regulators)
        {
            anchors.TryAdd(r.RefDes, regulatorDefault);
        }

        Dictionary<string, (long X, long Y)> placedByRef = anchors;

        // SeparationHints (Repel) push two named blocks' already-placed centers apart further than the
        // grid/edge placement alone guarantees. Only parts that actually placed (and so have an anchor)
        // participate — a missing anchor is skipped rather than defaulted.
        foreach (BlockSeparationHint hint in intent.SeparationHints.Where(h => h.Kind == BlockSeparationKind.Repel))
        {
            // Throws if the hint names an unknown block.
            List<string> sideA = byInstance[hint.BlockIdA].Select(p => p.RefDes).Where(placedByRef.ContainsKey).ToList();
            List<string> sideB = byInstance[hint.BlockIdB].Select(p => p.RefDes).Where(placedByRef.ContainsKey).ToList();
            if (sideA.Count == 0 || sideB.Count == 0)
            {
                continue;
            }

            // Centroids are taken over the anchors as they stand now. An earlier hint may already
            // have moved these parts, so the order of the hints changes the result.
            double centerAx = sideA.Average(r => placedByRef[r].X), centerAy = sideA.Average(r => placedByRef[r].Y);
            double centerBx = sideB.Average(r => placedByRef[r].X), centerBy = sideB.Average(r => placedByRef[r].Y);
            double dirX = centerBx - centerAx, dirY = centerBy - centerAy;
            double len = Math.Sqrt(dirX * dirX + dirY * dirY);
            if (len < 1)
            {
                // Coincident centers leave nothing to push apart along; a fixed unit axis still breaks
                // the tie deterministically rather than skipping the hint.
                len = 1;
                dirX = 1;
                dirY = 0;
            }

            const double RepelOffsetNm = 1.5e6; // 1.5 mm along the push axis, each block.
            // For example, with B lying 3 mm right and 4 mm down from A, the unit axis is (0.6,
            // 0.8), which gives an offset of (0.9 mm, 1.2 mm). A moves back by that amount and B
            // moves forward, so the centroids separate by up to 3 mm before clamping.
            long offX = (long)(dirX / len * RepelOffsetNm), offY = (long)(dirY / len * RepelOffsetNm);
            foreach (string r in sideA)
            {
                // Clamped to the inset content bounds, so a block pressed against the edge moves
                // less than the full offset.
                placedByRef[r] = (Math.Clamp(placedByRef[r].X - offX, contentLeft, contentRight), Math.Clamp(placedByRef[r].Y - offY, contentTop, contentBottom));
            }

            foreach (string r in sideB)
            {
                placedByRef[r] = (Math.Clamp(placedByRef[r].X + offX, contentLeft, contentRight), Math.Clamp(placedByRef[r].Y + offY, contentTop, contentBottom));
            }
        }

        return (placedByRef, (contentL, contentTp, contentWide, contentHigh));
    }

    /// <summary>
    /// Nudges a part's ideal center 3 mm away from the placed centers of every block its own block is
    /// marked <see cref="BlockSeparationKind.Repel"/> from, along the sum of the unit directions away
    /// from each of them — a part clear of every placed Repel block gets its original ideal back unchanged.
    /// </summary>
    private static (long X, long Y) ApplySeparationBias(
        (long X, long Y) ideal,
        DesignPart part,
        ReconciledBoardIntent intent,
        Dictionary<string, string> blockOfByRef,
        Dictionary<string, (long SumX, long SumY, int Count)> placedByBlock)
    {
        // A part that belongs to no block receives no bias.
        if (!blockOfByRef.TryGetValue(part.RefDes, out string? ownBlock))
        {
            return ideal;
        }

        double pushX = 0, pushY = 0;
        foreach (BlockSeparationHint hint in intent.SeparationHints)
        {
            if (hint.Kind != BlockSeparationKind.Repel)
            {
                continue;
            }

            // A hint that involves this block on either side names the other block. Hints that
            // don't involve it are skipped.
            string? otherBlock = hint.BlockIdA.Equals(ownBlock, StringComparison.Ordinal) ? hint.BlockIdB
                : hint.BlockIdB.Equals(ownBlock, StringComparison.Ordinal) ? hint.BlockIdA
                : null;
            if (otherBlock is null || !placedByBlock.TryGetValue(otherBlock, out (long SumX, long SumY, int Count) other) || other.Count == 0)
            {
                continue;
            }

            // The placed centroid of the other block is its summed coordinates divided by its
            // count.
            double dirX = ideal.X - (double)other.SumX / other.Count, dirY = ideal.Y - (double)other.SumY / other.Count;
            double len = Math.Sqrt(dirX * dirX + dirY * dirY);
            // A part sitting on the other centroid gives no direction, so that hint adds nothing.
            if (len < 1)
            {
                continue;
            }

            // Each repelling block contributes a unit vector, so a near block pushes no harder
            // than a far one.
            pushX += dirX / len;
            pushY += dirY / len;
        }

        double totalLen = Math.Sqrt(pushX * pushX + pushY * pushY);
        // Opposing pushes can cancel to zero. In that case the ideal position is kept rather than
        // dividing by nearly nothing.
        if (totalLen < 1e-9)
        {
            return ideal;
        }

        // The summed direction is rescaled so the total shift is always exactly 3 mm, however many
        // blocks are pushing.
        double scale = 3e6 / totalLen;
        return (ideal.X + (long)(pushX * scale), ideal.Y + (long)(pushY * scale));
    }

    /// <summary>
    /// Pulls a part's ideal center toward its own net's already-placed pads — signal nets first,
    /// positive rails as a weaker fallback. A part none of whose nets has a placed pad yet keeps the
    /// supplied default center unchanged.
    /// </summary>
    private static (long X, long Y) SynthesizedIdealCenter(
        DesignPart part,
        IReadOnlyDictionary<string, int> netCodes,
        Dictionary<int, List<Vector2L>> placedPadsByNet,
        long centerX,
        long centerY)
    {
        (long X, long Y)? signalCenter = PadCentroidOnNets(part.PinNets.Values.Where(LayoutNets.IsSignal), netCodes, placedPadsByNet);
        if (signalCenter is not null)
        {
            return signalCenter.Value;
        }

        (long X, long Y)? powerCenter = PadCentroidOnNets(part.PinNets.Values.Where(LayoutNets.IsPositiveRail), netCodes, placedPadsByNet);
        return powerCenter ?? (centerX, centerY);
    }

    private static (long X, long Y)? PadCentroidOnNets(
        IEnumerable<string> nets,
        IReadOnlyDictionary<string, int> netCodes,
        Dictionary<int, List<Vector2L>> placedPadsByNet)
    {
        long sumX = 0, sumY = 0;
        int count = 0;
        // Distinct keeps a net that reaches several pins from counting its pads more than once.
        foreach (string net in nets.Distinct(StringComparer.Ordinal))
        {
            if (!netCodes.TryGetValue(net, out int code) || !placedPadsByNet.TryGetValue(code, out List<Vector2L>? pads))
            {
                continue;
            }

            foreach (Vector2L p in pads)
            {
                sumX += p.X;
                sumY += p.Y;
                count++;
            }
        }

        // Every placed pad carries equal weight, so a net with many pads pulls the centroid harder
        // than a net with few. Integer division truncates toward zero.
        return count == 0 ? null : (sumX / count, sumY / count);
    }

    /// <summary>
    /// Re-seats every <see cref="IsDecouplingCap"/> part of at most 1 µF whose positive-rail pad lies
    /// farther than <c>maxDistanceNm</c> from the IC power pad it serves, onto the nearest free slot
    /// that brings that rail pad toward the IC pad. With an ownership resolution, only caps with a
    /// resolved owner are moved, and only toward that owner.
    /// </summary>
    internal static void RelocateDecouplingCaps(Board board) => RelocateDecouplingCaps(board, ArduinoUnoLayout(), s_noBiasedRefs, 5_000_000, null);
    /// <summary>
    /// The plain overloads allow a 5 mm gap, while the ownership overload allows only 1 mm.
    /// </summary>
    internal static void RelocateDecouplingCaps(Board board, IReadOnlySet<string> biasedRefs) => RelocateDecouplingCaps(board, ArduinoUnoLayout(), biasedRefs, 5_000_000, null);
    internal static void RelocateDecouplingCaps(Board board, DecouplingOwnershipResolution? ownership) => RelocateDecouplingCaps(board, ArduinoUnoLayout(), s_noBiasedRefs, 1_000_000, ownership);

    private static void RelocateDecouplingCaps(Board board, BoardLayout layout, IReadOnlySet<string> biasedRefs, long maxDistanceNm, DecouplingOwnershipResolution? capOwnership = null)
    {
        // Caps above 1 µF stay exactly where the placement put them; only small decoupling caps are
        // re-seated next to the pin they serve.
        foreach (Footprint cap in board.Footprints.Where(IsDecouplingCap).ToList())
        {
            if (biasedRefs.Contains(cap.Reference))
            {
                continue;
            }

            // A value that can't be parsed is treated as small and stays a candidate.
            if (CapacitorValue.TryParseFarads(cap.Value, out double capacitanceFarads) && capacitanceFarads > 1e-6)
            {
                continue;
            }

            // Caps without a classifiable rail pad are left alone.
            Pad? capPad1 = ClassifyRailPad(board, cap);
            if (capPad1 is null)
            {
                continue;
            }

            Vector2L railAbs = BoardQualityContext.AbsolutePadPosition(cap, capPad1);

            // A resolved owner is authoritative over netlist guesswork: the cap must hug that IC rather
            // than the nearest positive-rail pad on its net.
            string? pairedOwner = null;
            if (capOwnership is not null)
            {
                DecouplingCapOwnerResolution? owner = capOwnership.ForCapacitor(cap.Reference);
                if (owner is null || !owner.IsResolved || owner.OwnerRefDes is null)
                {
                    // Unowned or ambiguous cap: leave its placement alone.
                    continue;
                }

                pairedOwner = owner.OwnerRefDes;
            }

            (Footprint ic, Pad icPad2, Vector2L signalAbs)? target = NearestIcPowerPad(
                board, cap, capPad1.NetCode, railAbs, pairedOwner);
            // Caps that are already within reach are not moved, and neither are caps with no
            // target. This keeps placements that are already good stable between runs.
            if (target is null || target.Value.signalAbs.DistanceTo(railAbs) <= maxDistanceNm)
            {
                continue;
            }

            // Every footprint except the cap itself blocks a slot, whichever side it is on.
            List<(long MinX, long MinY, long MaxX, long MaxY)> keepouts = BuildFootprintKeepouts(board.Footprints.Where(f => f != cap).ToList());
            AppendPlacementKeepouts(keepouts, board.Zones, FrontPlacementLayers);

            (long minX, long minY, long maxX, long maxY) extent = LocalExtent(cap, cap.Orientation.Degrees);
            Vector2L delta = capPad1.AbsolutePosition - cap.Position;
            // Slots are addressed by their min corner relative to the center. For example, if pad
            // 1 sits 1 mm right of the origin and the extent's minX is −0.5 mm, the slot X ends up
            // 1.5 mm left of the IC pad, which puts pad 1 on that pad.
            long idealX = target.Value.signalAbs.X - (delta.X - extent.minX);
            long idealY = target.Value.signalAbs.Y - (delta.Y - extent.minY);

            (long CenterX, long CenterY)? slot = FindNearestFreeSlot(idealX, idealY, extent.maxX, extent.maxY, keepouts, layout, UserMarginNm);
            // The nearest-slot search is tried first, and the wider search is the fallback. If
            // neither finds a slot, the cap stays where it was.
            slot ??= TryFindFreeSlot(idealX, idealY, extent.maxX, extent.maxY, keepouts, layout, UserMarginNm);
            if (slot is not null)
            {
                Vector2L original = cap.Position;
                // Converts the slot corner back to the footprint origin. SyncChildGeometry then
                // moves the pads and graphics by the same delta.
                cap.Position = new Vector2L(slot.Value.CenterX - extent.minX, slot.Value.CenterY - extent.minY);
                FootprintPlacement.SyncChildGeometry(cap, original, cap.Orientation);
            }
        }
    }

    /// <summary>
    /// Moves every two-pad resistor that pulls a connector pin, when its signal pad sits more than
    /// 3.5 mm from that connector pad, onto a free slot that brings the signal pad within reach of it:
    /// first on the front side, and — only if that fails and the straight corridor to the connector pad
    /// runs through another part — on the back side.
    /// </summary>
    internal static void RelocateConnectorPullResistors(Board board) => RelocateConnectorPullResistors(board, ArduinoUnoLayout(), s_noBiasedRefs);
    internal static void RelocateConnectorPullResistors(Board board, IReadOnlySet<string> biasedRefs) => RelocateConnectorPullResistors(board, ArduinoUnoLayout(), biasedRefs);

    private static void RelocateConnectorPullResistors(Board board, BoardLayout layout, IReadOnlySet<string> biasedRefs)
    {
        foreach (Footprint resistor in board.Footprints.Where(IsTwoPadResistor).ToList())
        {
            if (biasedRefs.Contains(resistor.Reference))
            {
                continue;
            }

            (Pad signal, Footprint connector, Pad absentPad)? pull = ClassifyConnectorPull(board, resistor);
            if (pull is null)
            {
                continue;
            }

            Vector2L signalAbs = BoardQualityContext.AbsolutePadPosition(resistor, pull.Value.signal);
            Vector2L targetAbs = BoardQualityContext.AbsolutePadPosition(pull.Value.connector, pull.Value.absentPad);
            // A resistor within 3.5 mm is left alone. This is the same reach that HugWithinReach
            // requires.
            if (targetAbs.DistanceTo(signalAbs) <= 3_500_000)
            {
                continue;
            }

            List<Footprint> others = board.Footprints.Where(f => f != resistor).ToList();

            BoardSide startSide = resistor.Side;
            FootprintPlacement.FlipToSide(resistor, BoardSide.Front);
            Vector2L frontSignalAbs = BoardQualityContext.AbsolutePadPosition(resistor, pull.Value.signal);
            Vector2L delta = pull.Value.signal.AbsolutePosition - resistor.Position;
            (long minX, long minY, long maxX, long maxY) extent = LocalExtent(resistor, resistor.Orientation.Degrees);
            // The same pad-on-target offset as for the caps. It is computed from the front-side
            // geometry.
            long idealX = targetAbs.X - (delta.X - extent.minX), idealY = targetAbs.Y - (delta.Y - extent.minY);

            // On the front side the resistor must clear every front-side part and every through-hole
            // part, whose pads reach both faces of the board.
            List<(long MinX, long MinY, long MaxX, long MaxY)> keepouts = BuildFootprintKeepouts(others
                .Where(f => f.Side == BoardSide.Front || HasThroughHolePad(f)));
            AppendPlacementKeepouts(keepouts, board.Zones, FrontPlacementLayers);

            if (HugWithinReach(idealX, idealY, extent, keepouts, layout, resistor.Position, frontSignalAbs, targetAbs) is Vector2L same)
            {
                // The flip applies even when the part is already on the front. Moving it back to
                // the front is what lets a back-side resistor return there.
                FootprintPlacement.FlipToSide(resistor, BoardSide.Front);
                MoveFootprint(resistor, same);
                continue;
            }

            FootprintPlacement.FlipToSide(resistor, startSide);

            // The back side is only tried when the straight line from the signal pad to the connector
            // pad runs through another part. There only back-side parts and the through-hole pads of
            // the other parts block a slot.
            bool changedBehavior = CorridorBlocked(others, pull.Value.connector, signalAbs, targetAbs);
            // If the corridor is clear and there is no front slot, the resistor stays where it is.
            if (changedBehavior)
            {
                keepouts = BuildFootprintKeepouts(others.Where(f => f.Side == BoardSide.Back));
                foreach (Footprint other in others.Where(f => f.Side != BoardSide.Back))
                {
                    keepouts.AddRange(ThroughHolePadBoxes(other).Select(b => (b.CenterX - b.HalfWidth, b.CenterY - b.HalfHeight, b.CenterX + b.HalfWidth, b.CenterY + b.HalfHeight)));
                }

                AppendPlacementKeepouts(keepouts, board.Zones, BackPlacementLayers);

                BoardSide original = resistor.Side;
                // The flip has to come before the pad position and extent are recomputed, because
                // flipping mirrors the pad offsets. Without the flip, the back-side target would
                // use front geometry.
                FootprintPlacement.FlipToSide(resistor, BoardSide.Back);
                Vector2L backSignalAbs = BoardQualityContext.AbsolutePadPosition(resistor, pull.Value.signal);
                (long minXb, long minYb, long maxXb, long maxYb) = LocalExtent(resistor, resistor.Orientation.Degrees);
                Vector2L deltaBack = pull.Value.signal.AbsolutePosition - resistor.Position;
                long backX = targetAbs.X - (deltaBack.X - minXb), backY = targetAbs.Y - (deltaBack.Y - minYb);

                if (HugWithinReach(backX, backY, keepouts: keepouts, extent: (minXb, minYb, maxXb, maxYb), layout: layout, currentPosition: resistor.Position, signalAbs: backSignalAbs, targetAbs: targetAbs) is Vector2L backSame)
                {
                    MoveFootprint(resistor, backSame);
                    continue;
                }

                // No slot on the back either: return to the original side, unmoved.
                FootprintPlacement.FlipToSide(resistor, original);
            }
        }
    }

    /// <summary>
    /// Finds the nearest free slot for the footprint around the ideal position and returns the
    /// footprint position for it, provided the signal pad then lands within 3.5 mm of
    /// <paramref name="targetAbs"/>; otherwise null.
    /// </summary>
    private static Vector2L? HugWithinReach(
        long idealX,
        long idealY,
        (long minX, long minY, long maxX, long maxY) extent,
        List<(long MinX, long MinY, long MaxX, long MaxY)> keepouts,
        BoardLayout layout,
        Vector2L currentPosition,
        Vector2L signalAbs,
        Vector2L targetAbs)
    {
        (long CenterX, long CenterY)? slot = FindNearestFreeSlot(idealX, idealY, extent.maxX, extent.maxY, keepouts, layout, UserMarginNm);
        slot ??= TryFindFreeSlot(idealX, idealY, extent.maxX, extent.maxY, keepouts, layout, UserMarginNm);
        if (slot is null)
        {
            return null;
        }

        Vector2L chosen = new(slot.Value.CenterX - extent.minX, slot.Value.CenterY - extent.minY);
        // The pad moves by the same amount as the origin, so its new position can be checked
        // without moving anything.
        Vector2L newSignalAbs = signalAbs + (chosen - currentPosition);
        // A slot can be free and still be too far away. Such a slot is rejected so the caller can
        // try the other side or leave the part in place.
        return targetAbs.DistanceTo(newSignalAbs) <= 3_500_000 ? chosen : null;
    }

    private static void MoveFootprint(Footprint footprint, Vector2L position)
    {
        Vector2L original = footprint.Position;
        footprint.Position = position;
        FootprintPlacement.SyncChildGeometry(footprint, original, footprint.Orientation);
    }

    /// <summary>
    /// Whether the straight line from <paramref name="signalAbs"/> to <paramref name="targetAbs"/> would
    /// pass through any keepout box of a part other than <paramref name="connector"/> itself. Walks the
    /// segment in 0.25 mm steps — only used to decide whether a flip is warranted at all, so
    /// approximation here is fine; the actual placement still goes through the keepout-aware slot finder.
    /// </summary>
    private static bool CorridorBlocked(IReadOnlyList<Footprint> others, Footprint connector, Vector2L signalAbs, Vector2L targetAbs)
    {
        // The connector's own box is left out, because the segment always ends on its pad.
        List<(long MinX, long MinY, long MaxX, long MaxY)> othersKeepouts = BuildFootprintKeepouts(others.Where(f => f != connector).ToList());

        const long stepNm = 250_000;
        double length = signalAbs.DistanceTo(targetAbs);
        // At least one step, so coincident endpoints still test that single point. For example, 1
        // mm gives 4 steps and 5 sample points, including both ends.
        int steps = Math.Max(1, (int)Math.Ceiling(length / stepNm));
        for (int i = 0; i <= steps; i++)
        {
            double t = (double)i / steps;
            long x = signalAbs.X + (long)Math.Round((targetAbs.X - signalAbs.X) * t);
            long y = signalAbs.Y + (long)Math.Round((targetAbs.Y - signalAbs.Y) * t);
            foreach ((long MinX, long MinY, long MaxX, long MaxY) keepout in othersKeepouts)
            {
                if (x >= keepout.MinX && x <= keepout.MaxX && y >= keepout.MinY && y <= keepout.MaxY)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
