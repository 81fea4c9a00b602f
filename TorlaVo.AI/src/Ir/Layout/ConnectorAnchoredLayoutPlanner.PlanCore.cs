/*
 * Lays out a schematic from a board design. Anchor connectors are stacked down one header column.
 * The remaining parts are grouped into functional blocks, and each block is laid in a lane at the
 * row of the connector pin it anchors to, in one or more columns to the right. Power-section
 * blocks are placed after all anchored content. Every step adds to the one shared
 * SchematicLayoutPlan: header origins and mirrors recorded while stacking are reused for every pin
 * lookup, and the feed nets queued while laying lanes are only wired or labelled after the power
 * section and header labels exist, because those checks read the plan's current labels and
 * symbols.
 */
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.Core;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using TorlaVo.AI.Ir.Layout.Engine;
using TorlaVo.AI.Ir.Layout.Engine.Strategies;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// The <c>"block-per-connector"</c> planner: anchor connectors are stacked in one header column, each functional block is laid
/// in a lane beside the connector pin it serves, and power-section blocks are placed to the right of the anchored content.
/// </summary>
public sealed partial class ConnectorAnchoredLayoutPlanner
{
    /// <summary>Blocks grouped as the synthesized path groups them (decoupling caps merged into their owners), as instance/parts pairs.</summary>
    internal static List<(string Instance, IReadOnlyList<DesignPart> Parts)> SynthesizedIntentBlocks(BoardDesign design)
    {
        // The parts always stay grouped with decoupling caps merged, whether or not the design has
        // connectors. Ownership hints stay off, so only the three fixed merges apply.
        ArgumentNullException.ThrowIfNull(design);
        AnchorResolver anchors = new(design);
        return GroupIntoBlocks(design, anchors, mergeDecouplingCaps: true, applyOwnershipHints: false, intent: null)
            .Select(b => (b.Instance, b.Parts)).ToList();
    }

    /// <summary>
    /// Functional blocks in instance order, read-only, for intent ownership tests and roster construction. Decoupling caps are
    /// merged into their owners only when the design has no anchor connector.
    /// </summary>
    internal static IReadOnlyList<FunctionalBlock> ReadingBlocks(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        // With an anchor connector, each cap stays in its own block instance so that it can anchor
        // to a pin by itself.
        bool hasConnector = design.Parts.Any(p => p.IsAnchorConnector);
        return GroupIntoBlocks(design, new AnchorResolver(design), mergeDecouplingCaps: !hasConnector, applyOwnershipHints: false, intent: null).ToList();
    }

    /// <summary>Groups every non-connector, non-power-flag part by block instance, each block sorted by reference and resolved to its anchor.</summary>
    internal static IEnumerable<FunctionalBlock> GroupIntoBlocks(BoardDesign design, AnchorResolver resolver, bool mergeDecouplingCaps, bool applyOwnershipHints, TorlaVo.AI.Ir.Intent.ReconciledIntent? intent)
    {
        // The ordinal SortedDictionary makes the block order, and so the yielded order, depend
        // only on the key strings.
        SortedDictionary<string, List<DesignPart>> byInstance = new(StringComparer.Ordinal);
        foreach (DesignPart part in design.Parts.Where(p => !p.IsAnchorConnector && !IsPowerFlag(p)))
        {
            // When merging, a recognised decoupling cap is first keyed by its own reference
            // designator, not its block instance, so it starts as its own group before the merge
            // passes below act on the groups.
            string key = mergeDecouplingCaps && DecouplingCapOwnership.TryResolveDecouplingCapacitor(part, out _, out _) ? part.RefDes : part.BlockInstance;
            if (!byInstance.TryGetValue(key, out List<DesignPart>? members))
            {
                members = new List<DesignPart>();
                byInstance[key] = members;
            }

            members.Add(part);
        }

        // Ownership hints are used only when caps are being merged, so applyOwnershipHints has no
        // effect while mergeDecouplingCaps is false.
        if (mergeDecouplingCaps)
        {
            MergeDecouplingCapsIntoOwners(byInstance);
            MergeLevelShiftPassivesIntoOwners(byInstance);
            MergeCrystalLoadCapsIntoOwners(byInstance);
            if (applyOwnershipHints)
                MergeHintedSupportsIntoOwners(byInstance, intent);
        }

        // This is an iterator, so parts are sorted and anchors resolved only as the caller
        // enumerates the result.
        foreach ((string instance, List<DesignPart> parts) in byInstance)
        {
            // Parts are sorted in place by ordinal reference, so anchor resolution and later
            // layout see a stable order.
            parts.Sort((a, b) => string.CompareOrdinal(a.RefDes, b.RefDes));
            Anchor anchor = resolver.ResolveBlock(parts);
            yield return new FunctionalBlock(instance, parts, anchor);
        }
    }

    /// <summary>
    /// When placementOnly is set, the plan comes back after feeds are labelled or stub-wired, and
    /// none of the wiring and consolidation passes run.
    /// </summary>
    private SchematicLayoutPlan PlanCore(BoardDesign design, ConnectorAnchoredLayoutPlanner.ChannelFillOrder fill, bool placementOnly)
    {
        SchematicLayoutPlan plan = new();
        AnchorResolver resolver = new(design);

        List<DesignPart> headers = design.Parts.Where(p => p.IsAnchorConnector).ToList();
        Dictionary<string, Vector2L> headerOrigin = new(StringComparer.Ordinal);
        Dictionary<string, MirrorDirection> headerMirror = new(StringComparer.Ordinal);
        // This is the Y of the first header. Each later header moves down from it.
        long y = 203_200L;
        long? bottomOfPreviousBlock = null;
        foreach (DesignPart header in headers)
        {
            // For each header after the first, the origin is pushed down so that the new symbol
            // box's top sits at least 101_600 below the previous box's bottom. The box measured at
            // Y 0 gives the offset from origin to box top.
            if (bottomOfPreviousBlock is long bottom)
                y = Math.Max(y, LayoutGrid.SnapCoordUp(bottom + 101_600L - _geom.SymbolBox(header, new Vector2L(HeaderColumnX, 0), 0, MirrorDirection.None).Position.Y));
            // The origin Y is snapped and then raised to an even multiple of 12_700 by EvenStep.
            Vector2L origin = LayoutGrid.Snap(new Vector2L(HeaderColumnX, EvenStep(y)));
            MirrorDirection mirror = HeaderPinsFaceRight(header, origin) ? MirrorDirection.None : MirrorDirection.Y;
            headerOrigin[header.RefDes] = origin;
            headerMirror[header.RefDes] = mirror;
            Box2L box = _geom.SymbolBox(header, origin, 0, mirror);
            plan.Symbols.Add(new PlacedSymbol(header, origin, 0, mirror, SymbolTextPlacer.Place(box, origin, SymbolTextConvention.Stacked), false));
            y = LayoutGrid.SnapCoord(box.Position.Y + box.Size.Y + 152_400L);
            bottomOfPreviousBlock = box.Position.Y + box.Size.Y;
        }

        // The first header pin (by pin key) that carries each signal net.
        Dictionary<string, (DesignPart Header, string Pin)> headerNetPin = new(StringComparer.Ordinal);
        // Headers are scanned in design order and pins in ordinal key order. The first pin found
        // for a net wins, so a net that appears on several headers maps to the earliest one.
        foreach (DesignPart header in headers)
            foreach ((string pinKey, string net) in header.PinNets.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                if (LayoutNets.IsSignal(net) && !headerNetPin.ContainsKey(net))
                    headerNetPin[net] = (header, pinKey);

        // With no anchor connector, the path is the synthesized one: caps are merged with
        // ownership hints, and the power floorplan and extra wiring passes below are used.
        bool synthesized = headers.Count == 0;
        List<FunctionalBlock> connectorLaneBlocks = new();
        List<FunctionalBlock> powerSectionBlocks = new();
        foreach (FunctionalBlock block in ConnectorAnchoredLayoutPlanner.GroupIntoBlocks(design, resolver, mergeDecouplingCaps: synthesized, applyOwnershipHints: synthesized, _intent))
        {
            if (block.Anchor.IsPowerSection)
                powerSectionBlocks.Add(block);
            else
                connectorLaneBlocks.Add(block);
        }

        // Lane blocks are ordered by the position of their anchor header in the header list, then
        // by pin key, then by instance name.
        List<FunctionalBlock> connectorured = connectorLaneBlocks
            .OrderBy(b => headers.FindIndex(h => h.RefDes == b.Anchor.Header.RefDes))
            .ThenBy(b => b.Anchor.PinKey, StringComparer.Ordinal)
            .ThenBy(b => b.Instance, StringComparer.Ordinal)
            .ToList();

        // The fill order may reorder the blocks and gives each one an optional column hint for the lane allocator.
        (connectorured, List<int?> laneColumnHints) = OrderChannelGroups(connectorured, fill);

        // For each block, its feed nets are the distinct nets on its parts that some header pin
        // carries as a signal net, sorted ordinally.
        List<List<string>> blockFeedNets = connectorured.Select(b => b.Parts.SelectMany(p => p.PinNets.Values).Where(headerNetPin.ContainsKey).Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList()).ToList();

        List<LaneRequest> laneRequests = new(connectorured.Count);
        bool[] usesHeaderPinHubLay = new bool[connectorured.Count];
        for (int i = 0; i < connectorured.Count; i++)
        {
            FunctionalBlock b = connectorured[i];
            DesignPart header = headers.First(h => h.RefDes == b.Anchor.Header.RefDes);
            string connectorNet = header.PinNets[b.Anchor.PinKey];

            // This is a trial layout at (0, 0) with no foreign pins. It is never merged into the
            // plan and is only used to measure the block's reach and to learn which strategy was
            // picked.
            BlockLayoutContext context = new(
                b.Parts,
                _geom,
                0,
                0,
                connectorNet,
                blockFeedNets[i],
                false,
                s_noScopes,
                Array.Empty<(Vector2L At, string Net)>());
            LayoutFragment fragment = _laneEngine.LayBlock(context);

            (long right, long center) = FragmentReach(fragment, b.Parts);

            // A block laid by the bus pull-up strategy asks for its lane to be centred on its
            // header pin's Y, so the feed can later run straight along the pin row.
            usesHeaderPinHubLay[i] = fragment.StrategyId == s_busPullUp.Id;
            long? preferredChannelCenterY = usesHeaderPinHubLay[i]
                ? _geom.PinPosition(header, b.Anchor.PinKey, headerOrigin[header.RefDes], 0, headerMirror[header.RefDes]).Y
                : null;
            laneRequests.Add(new LaneRequest(b.Anchor.Header.RefDes, b.Anchor.PinKey, right, center, laneColumnHints[i], preferredChannelCenterY));
        }

        // The indexing below assumes one lane per request, in request order.
        IReadOnlyList<Lane> lanes = new LaneAllocator(203_200L, 25_400L, LaneColumnBudget).Allocate(laneRequests);

        // This adds up the feed-net counts of every lane block, not just the largest one.
        int maxFeedNetCount = blockFeedNets.Sum(nets => nets.Count);
        // Keep feed content to the right of the named header column; never the other way around.
        long contextRight = headers.SelectMany(h => h.PinNets.Keys.Select(k => _geom.PinPosition(h, k, headerOrigin[h.RefDes], 0, headerMirror[h.RefDes]).X)).DefaultIfEmpty(HeaderColumnX).Max();
        int maxHeaderPinNameLength = headers.SelectMany(h => h.PinNets.Values).Select(n => n.Length).DefaultIfEmpty(0).Max();
        // Room for the longest header net name plus one step per feed net.
        long blockContentX = LayoutGrid.SnapCoord(LayoutGrid.SnapCoordUp(contextRight + 50_800L + (maxHeaderPinNameLength + 2) * 12_700) + maxFeedNetCount * 12_700 + 101_600L);
        List<(string Net, Vector2L At)> feedNetQueue = new();

        // The allocated columns are capped at 1 unless a fill-order hint asks for more. When the
        // result is 1, every lane in column 1 or beyond is drawn together in column 1. With no
        // lanes, only column 0 runs.
        int lastColumn = lanes.Count == 0 ? 0 : Math.Max(Math.Min(lanes.Max(l => l.Column), 1), laneColumnHints.Max() ?? 0);
        // laneY holds an X coordinate here: the right edge of the content laid so far, starting
        // from the content X of column 0.
        long laneY = blockContentX;
        // Each column after the first starts right of the previous column's content, with one step per feed net of its own cluster.
        for (int c = 0; c <= lastColumn; c++)
        {
            // The channel for this column starts 203_200 right of the previous column's rightmost
            // content.
            long channelX = LayoutGrid.SnapCoord(laneY + 203_200L);
            // This counts the feed nets of the blocks that fall in this column, using the same
            // column test as the loop below.
            int clusterDrain = lanes.Select((lane, i) => (Column: ColumnOf(lane, laneColumnHints[i]), Count: blockFeedNets[i].Count))
                                   .Where(t => lastColumn == 1 && c == 1 ? t.Column >= 1 : t.Column == c)
                                   .Sum(t => t.Count);
            // Column 0 keeps the header-derived content X. A later column leaves one 12_700 step
            // per feed net of its own blocks after the channel, plus 101_600.
            blockContentX = c == 0 ? blockContentX : LayoutGrid.SnapCoord(channelX + clusterDrain * 12_700 + 101_600L);
            long clusterRight = blockContentX;
            for (int i = 0; i < connectorured.Count; i++)
            {
                if (lastColumn == 1 && c == 1 ? ColumnOf(lanes[i], laneColumnHints[i]) < 1 : ColumnOf(lanes[i], laneColumnHints[i]) != c) continue;
                FunctionalBlock b = connectorured[i];
                Lane lane = lanes[i];
                DesignPart header = headers.First(h => h.RefDes == lane.HeaderRefDes);
                string connectorNet = header.PinNets[lane.PinKey];
                // The label count is recorded so that only labels added by this block's layout are
                // checked below.
                int labelCountBefore = plan.Labels.Count;
                IReadOnlyList<FeedPoint> feedPoints = LayBlock(plan, b.Parts, blockContentX, lane.CenterY, connectorNet, blockFeedNets[i]);

                // Feed nets the block did not label itself are wired straight to the header pin when a hub lay puts
                // the feed on the pin's own row; otherwise they are queued for a stub or label below.
                HashSet<string> labelledHere = new(plan.Labels.Skip(labelCountBefore).Select(l => l.Net), StringComparer.Ordinal);
                for (int series = 0; series < blockFeedNets[i].Count; series++)
                {
                    string net = blockFeedNets[i][series];
                    if (labelledHere.Contains(net)) continue;
                    // A net with no feed point yields the default (0, 0) position, which the
                    // checks below treat as "no feed point".
                    Vector2L at = feedPoints.FirstOrDefault(f => f.Net.Equals(net, StringComparison.Ordinal)).At;
                    if (usesHeaderPinHubLay[i] && at != default && headerNetPin.TryGetValue(net, out (DesignPart Header, string Pin) hubPin))
                    {
                        Vector2L attach = _geom.PinPosition(hubPin.Header, hubPin.Pin, headerOrigin[hubPin.Header.RefDes], 0, headerMirror[hubPin.Header.RefDes]);
                        // A direct wire is added only when the header pin sits on the same row and
                        // to the left of the feed point, so it is one horizontal run.
                        if (attach.Y == at.Y && attach.X < at.X)
                        {
                            plan.Wires.Add(new PlannedWire(attach, at, net));
                            continue;
                        }
                    }

                    // Without a feed point, the leftmost placed pin of the block on that net is
                    // used. If no such pin is placed, the position stays (0, 0).
                    if (at == default) at = LeftmostPinOnNet(plan, b.Parts, net);
                    feedNetQueue.Add((net, at));
                }

                // Column width grows to the right edge of every block placed in it, so the next
                // column clears them all.
                clusterRight = Math.Max(clusterRight, BlockRight(plan, b.Parts));
            }
            // The next column starts from this column's right edge.
            laneY = clusterRight;
        }

        /* The power section starts clear of whatever anchored content has already been drawn. */
        long powerSectionX = LayoutGrid.SnapCoord(Math.Max(AnchoredContentRightX(plan, headerOrigin), HeaderColumnX) + 152_400L);
        List<(string Instance, IReadOnlyList<DesignPart> Parts)> powerBlockList = powerSectionBlocks.Select(b => (b.Instance, b.Parts)).ToList();
        if (synthesized)
            PlaceSynthesizedFloorplan(plan, powerBlockList, powerSectionX, 203_200L, design, feedNetQueue);
        else
            PlacePowerSection(plan, powerBlockList.Select(p => p.Parts).ToList(), powerSectionX, 203_200L, _powerEngine);

        // Header pin labels are placed before the queue is drained, so the nearby-label check can
        // find them.
        LabelHeaderPins(plan, missingWiredOnly: false);
        LabelUnrealizedComponentSignalPins(plan, design);

        // A queued feed that already has a label nearby is wired back to its header pin, first from that label and
        // otherwise with one bend, when the run crosses no foreign pin; every other queued feed gets a label.
        foreach ((string stubNet, Vector2L stubTarget) in feedNetQueue)
        {
            // A queued feed is wired only if a label for its net is already near its target and
            // the net has a header pin. Otherwise it falls through to a feed label.
            if (FeedNetAlreadyLabeledNearby(plan, stubTarget, stubNet, out PlannedLabel? nearbyLabel)
                && headerNetPin.TryGetValue(stubNet, out (DesignPart Header, string Pin) connectorPin))
            {
                // The pin position is recomputed with the origin and mirror that were stored when
                // the header was placed.
                Vector2L pad = _geom.PinPosition(connectorPin.Header, connectorPin.Pin, headerOrigin[connectorPin.Header.RefDes], 0, headerMirror[connectorPin.Header.RefDes]);
                if (nearbyLabel is not null
                    && TryRouteSuppressedFeedFromOwnedHeaderLabel(
                        plan, nearbyLabel, pad, stubTarget, stubNet, _geom, _feedPresentation != SchematicConnectorFeedPresentation.LabelsOnly))
                    continue;

                // The L-shaped route goes vertically from the feed target to the pad's row, then
                // horizontally to the pad.
                Vector2L bend = new(stubTarget.X, pad.Y);
                if (!StubCrossesAnyForeignPin(plan, stubTarget, bend, _geom, stubNet)
                    && !StubCrossesAnyForeignPin(plan, bend, pad, _geom, stubNet))
                {
                    // Zero-length legs and legs already covered by an existing wire are skipped,
                    // so no wire is duplicated. These wires carry a null net.
                    if (bend != stubTarget && !WireCoversSegment(plan, stubTarget, bend)) plan.Wires.Add(new PlannedWire(stubTarget, bend, null));
                    if (bend != pad && !WireCoversSegment(plan, bend, pad)) plan.Wires.Add(new PlannedWire(bend, pad, null));
                    continue;
                }
            }
            LabelBlockFeed(plan, stubTarget, stubNet, _geom);
        }

        if (placementOnly) return plan;
        // The synthesized path runs a second header-label pass for wired pins only, then local
        // cluster wiring, feed-label consolidation and label readability. Abstentions are only
        // logged.
        if (synthesized)
        {
            LabelHeaderPins(plan, missingWiredOnly: true);
            LocalClusterWirer.Apply(plan, _geom, feedLabelsConsolidated: true);
            WiredFeedLabelConsolidator.Result consolidation = WiredFeedLabelConsolidator.Apply(plan, _geom);
            WiredFeedConsolidationObserverForTests.Value?.Invoke(consolidation);
            foreach (string abstention in consolidation.Abstentions)
                s_log.Debug("Wired-feed label consolidation abstained: {Abstention}", abstention);

            SchematicPlanLocalLabelReadabilityResult readability = SchematicPlanLocalLabelReadabilityResolver.Apply(plan, _geom);
            if (readability.Outcome == SchematicPlanLocalLabelReadabilityOutcome.Abstained)
                s_log.Debug("Plan-local label readability abstained: {Diagnostic}", readability.Diagnostic);
        }
        else if (_feedPresentation != SchematicConnectorFeedPresentation.LabelsOnly)
        {
            // On the connector path, the ambient wiring mode picks the cost-shaped feed wirer or
            // region-budgeted local routing. Label consolidation follows either way.
            if (TorlaVo.AI.Ir.Layout.CostShaped.SchematicWiringModeContext.Current == TorlaVo.AI.Ir.Layout.CostShaped.SchematicWiringMode.CostShaped)
            {
                var ledger = TorlaVo.AI.Ir.Layout.CostShaped.CostShapedConnectorFeedWirer.Apply(
                    plan, _geom, TorlaVo.AI.Ir.Layout.CostShaped.WireCostTerms.Default);
                CostShapedLedgerObserverForTests.Value?.Invoke(ledger);
            }
            else
            {
                LocalClusterWirer.WireConnectorFeeds(
                    plan,
                    _geom,
                    LocalClusterWirer.FeedRouteSearch.RegionBudgeted,
                    ownLabelsMove: false);
            }

            WiredFeedLabelConsolidator.Result consolidation = WiredFeedLabelConsolidator.Apply(plan, _geom);
            WiredFeedConsolidationObserverForTests.Value?.Invoke(consolidation);
            foreach (string abstention in consolidation.Abstentions)
                s_log.Debug("Wired-feed label consolidation abstained: {Abstention}", abstention);
        }

        return plan;
    }

    // ── internals ───────────────────────────────────────────────────────────────

    private IReadOnlyList<FeedPoint> LayBlock(SchematicLayoutPlan plan, IReadOnlyList<DesignPart> block, long contentX, long laneY, string connectorNet, IReadOnlyList<string> feedNets)
    {
        // Unlike the trial layout in PlanCore, this one sees every pin already in the plan as
        // foreign, and it places the block at its real content X and lane Y.
        BlockLayoutContext context = new(
            block,
            _geom,
            contentX,
            laneY,
            connectorNet,
            feedNets,
            false,
            s_noScopes,
            PassiveHubLayout.ForeignPins(plan, _geom));
        LayoutFragment fragment = _laneEngine.LayBlock(context);
        // The fragment is merged into the plan, and its feed points are returned for feed wiring.
        return _laneEngine.Merge(plan, fragment, laneY);
    }

    /// <summary>Vertical step for the next header: snapped, then moved up to an even multiple of 12700.</summary>
    private static long EvenStep(long v)
    {
        long snapped = LayoutGrid.SnapCoord(v);
        // An odd multiple moves up one step. For example, 38_100 is 3 steps and becomes 50_800.
        return snapped / 12_700L % 2 == 0 ? snapped : snapped + 12_700L;
    }

    /// <summary>A header's pins face the feed column when most of them sit to the +X side of the symbol; otherwise mirror vertically so they face it.</summary>
    private bool HeaderPinsFaceRight(DesignPart header, Vector2L origin)
    {
        // Each pin votes +1 right, −1 left or 0 at the origin X, measured unmirrored.
        long facing = 0;
        foreach (string pinKey in header.PinNets.Keys)
            facing += Math.Sign(_geom.PinPosition(header, pinKey, origin, 0, MirrorDirection.None).X - origin.X);
        // Ties count as facing right, including a header with no pins, so the header is not
        // mirrored.
        return facing >= 0;
    }

    private Vector2L LeftmostPinOnNet(SchematicLayoutPlan plan, IReadOnlyList<DesignPart> block, string net)
    {
        Vector2L best = default;
        bool found = false;
        foreach (DesignPart part in block)
        {
            // The latest placement of this exact part instance is used. Unplaced parts are
            // skipped.
            PlacedSymbol? placed = plan.Symbols.LastOrDefault(s => ReferenceEquals(s.Part, part));
            if (placed is null) continue;
            foreach ((string pin, string pinNet) in part.PinNets.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (!pinNet.Equals(net, StringComparison.Ordinal)) continue;
                Vector2L pos = _geom.PinPosition(part, pin, placed.Position, placed.Orientation, placed.Mirror);
                if (!found || pos.X < best.X) { best = pos; found = true; }
            }
        }

        // If no placed pin is on the net, the result is the default (0, 0).
        return best;
    }

    private long BlockRight(SchematicLayoutPlan plan, IReadOnlyList<DesignPart> block)
    {
        // The right edge is taken over the boxes of the block's placed parts.
        long right = long.MinValue;
        foreach (DesignPart part in block)
        {
            PlacedSymbol? placed = plan.Symbols.LastOrDefault(s => ReferenceEquals(s.Part, part));
            if (placed is null) continue;
            Box2L box = _geom.SymbolBox(part, placed.Position, placed.Orientation, placed.Mirror);
            right = Math.Max(right, box.Right);
        }

        // A block with no placed parts reports 0.
        return right == long.MinValue ? 0 : right;
    }
}
