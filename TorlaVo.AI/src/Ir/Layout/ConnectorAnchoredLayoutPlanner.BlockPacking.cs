/*
 * Sizes schematic blocks, packs them into shelves and columns, screens reordered block sequences
 * against a base packing, and lays out channel-group members by reusing one canonical fragment
 * with member nets swapped in. MeasureBlocks places each block alone into a scratch plan through
 * PlaceOneBlock and reads its width, height and vertical offset from ScratchContentBox.
 * PackShelves and PackedBoxSize turn a measured order into shelves and a bounding box. SwapCopy
 * and ReinsertCopy produce candidate orders, and TryAccept judges them against the seed's box,
 * crystal-owner cohesion, support-owner locality and floorplan cost. BuildChannelRealizations
 * builds the channel state that PlaceOneBlock dispatches into, and CanonicalChannelFragment caches
 * one fragment per canonical instance in that state.
 */
using TorlaVo.AI.Ir.Engine;
using TorlaVo.AI.Ir.Hierarchy;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout.Engine;
using TorlaVo.Core.Geometry;

using Serilog;

namespace TorlaVo.AI.Ir.Layout;

public sealed partial class ConnectorAnchoredLayoutPlanner
{
    /// <summary>
    /// Returns the candidate's cost only when every gate passes and the cost is strictly lower than
    /// currentCost; null means reject. The gates run in order: cohesion (only when requested), box
    /// fit, support-owner locality, then cost.
    /// </summary>
    private static long? TryAccept(List<MeasuredBlock> candidate, long currentCost, HashSet<string> nets, long seedWidth, long seedHeight, bool preserveCrystalOwnerCohesion, List<SupportOwnerRelationship> supportOwners, int seedSupportLocalityOccurrences)
    {
        if (preserveCrystalOwnerCohesion && !PreservesCrystalOwnerCohesion(candidate))
        {
            return null;
        }
        var (width, height) = PackedBoxSize(candidate);
        // The candidate's packed box must fit inside the seed's box on both axes; equal sizes
        // pass.
        if (width > seedWidth || height > seedHeight)
        {
            return null;
        }
        // The candidate may not have more support-owner locality occurrences than the seed had; an
        // equal count passes.
        if (SupportOwnerLocalityOccurrenceCount(candidate, supportOwners) > seedSupportLocalityOccurrences)
        {
            return null;
        }
        var cost = CostOf(candidate, nets);
        // A tie with currentCost is rejected, so an equal-cost move is never accepted.
        return cost < currentCost ? cost : null;
    }

    /// <summary>
    /// Crystal-owner cohesion guard for local transposition refinement: every
    /// multi-block cluster of members consuming one crystal must remain one
    /// contiguous run that starts at its owner.
    /// </summary>
    internal static bool PreservesCrystalOwnerCohesion(List<MeasuredBlock> sequence)
    {
        var blocks = sequence.Select(block => block.Block).ToList();
        // Maps each owner index to the indices of the blocks that UniqueCrystalOwnerIndex
        // attributes to it; blocks with no unique owner are left out.
        var ownerClusters = new Dictionary<int, List<int>>();
        for (int i = 0; i < sequence.Count; i++)
        {
            if (UniqueCrystalOwnerIndex(blocks, i) is { } owner)
            {
                if (!ownerClusters.TryGetValue(owner, out var members))
                {
                    members = [];
                    ownerClusters[owner] = members;
                }
                members.Add(i);
            }
        }
        foreach (var (owner, owned) in ownerClusters)
        {
            // The owner is added to its cluster before sorting. Example: owner 3 with members 4
            // and 5 gives [3,4,5], and 5-3+1 = 3 equals the count, so the cluster passes. Members
            // 2 and 4 give [2,3,4], which is contiguous but starts at 2 rather than the owner, so
            // it fails.
            var members = owned.Append(owner).Order().ToList();
            bool contiguous = members[^1] - members[0] + 1 == members.Count;
            if (!contiguous || members[0] != owner)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Works on a copy, so the caller's sequence is left unchanged while a candidate is evaluated.
    /// </summary>
    private static List<MeasuredBlock> SwapCopy(List<MeasuredBlock> source, int i, int j)
    {
        var copy = new List<MeasuredBlock>(source);
        (copy[i], copy[j]) = (copy[j], copy[i]);
        return copy;
    }

    /// <summary>
    /// Moves the element at i so that it sits just before the element that was at j. Because
    /// removing index i shifts later indices down by one, j is reduced when j &gt; i. Example:
    /// [A,B,C,D] with i=0 and j=3 removes A to give [B,C,D], then inserts at 2 to give [B,C,A,D].
    /// </summary>
    private static List<MeasuredBlock> ReinsertCopy(List<MeasuredBlock> source, int i, int j)
    {
        var copy = new List<MeasuredBlock>(source);
        MeasuredBlock m = copy[i];
        copy.RemoveAt(i);
        copy.Insert(j > i ? j - 1 : j, m);
        return copy;
    }

    /// <summary>
    /// A block counts as a connector boundary as soon as any one of its parts is a connector part.
    /// </summary>
    private static bool IsConnectorBoundaryBlock(MeasuredBlock block) =>
        block.Block.Any((DesignPart p) => DecouplingCapOwnership.IsConnectorPart(p));

    /// <summary>
    /// Counts only the leading run of connector blocks and stops at the first non-connector block,
    /// so connector blocks further down the sequence are not counted. An empty seed gives 0.
    /// </summary>
    private static int PinnedPrefixLength(List<MeasuredBlock> seed)
    {
        int boundary = 0;
        while (boundary < seed.Count && IsConnectorBoundaryBlock(seed[boundary]))
        {
            boundary++;
        }
        return boundary;
    }

    /// <summary>
    /// Projects the measured list back to (Instance, Block) pairs in the same order and hands
    /// FloorplanCost both that projection and the measured list.
    /// </summary>
    private static long CostOf(List<MeasuredBlock> orderedMeasured, HashSet<string> nets)
        => FloorplanCost(orderedMeasured.Select(m => (m.Instance, Block: (IReadOnlyList<DesignPart>)m.Block))
                                        .ToList(), orderedMeasured, nets);

    /// <summary>
    /// Exact bounding box of the packing <c>WalkShelfPositions</c> produces at
    /// the fixed origin <c>(0, 0)</c>, exposed so the transposition seed
    /// guard can keep the refined sequence inside the BASE packing's own box.
    /// </summary>
    internal static (long Width, long Height) PackedBoxSize(List<MeasuredBlock> sequence)
    {
        ArgumentNullException.ThrowIfNull(sequence);

        // The gap and row width target are derived from this same sequence, and no row breaks are
        // applied, so the box depends only on the blocks and their order.
        long regionGap = SynthesizedRegionGap(sequence.Select(m => (IReadOnlyList<DesignPart>)m.Block).ToList());
        long rowWidthTarget = SynthesizedRowWidthTarget(sequence, regionGap);
        var shelves = PackShelves(sequence, regionGap, rowWidthTarget, s_noRowBreaks);
        // Extents start at opposite sentinels so that the first positioned block sets all four.
        long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
        foreach (var (measured, x, accumulatedY) in WalkShelfPositions(shelves, regionGap, 0, 0))
        {
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, accumulatedY);
            maxX = Math.Max(maxX, x + measured.Width);
            maxY = Math.Max(maxY, accumulatedY + measured.Height);
        }
        // An empty packing returns (0, 0) instead of the difference between the untouched
        // sentinels.
        return shelves.Count == 0 ? (0, 0) : (maxX - minX, maxY - minY);
    }

    private List<MeasuredBlock> MeasureBlocks(List<(string Instance, IReadOnlyList<DesignPart> Block)> orderedBlocks, long topY, HashSet<string> crossBlockNets, HashSet<string> labelNets, ChannelRealizationState? channels, TemplateRealizationState? templates, bool useDedicatedCrystalOscillator)
    {
        // Each block is placed alone into a fresh scratch plan at x = 0. The feed labels it
        // gathers are discarded; only its dimensions are kept.
        var measured = new List<MeasuredBlock>(orderedBlocks.Count);
        foreach (var (instance, block) in orderedBlocks)
        {
            var scratch = new SchematicLayoutPlan();
            var scratchFeedLabels = new List<(string Net, Vector2L At)>();
            long scratchRight = PlaceOneBlock(scratch, instance, block, x: 0, topY, crossBlockNets, labelNets, scratchFeedLabels, channels, templates, useDedicatedCrystalOscillator);
            var contentBox = ScratchContentBox(scratch);
            // Width is the right edge PlaceOneBlock returns from x = 0. YOffset is how far topY
            // lies below the content's top edge. Example: with topY 1000 and content top 800,
            // YOffset is 200.
            measured.Add(new MeasuredBlock(instance, block, Width: scratchRight, contentBox.Size.Y, YOffset: topY - contentBox.Position.Y));
        }
        return measured;
    }

    internal List<MeasuredBlock> MeasureBlocksForCostOracle(List<(string Instance, IReadOnlyList<DesignPart> Block)> orderedBlocks, long topY, HashSet<string> crossBlockNets, HashSet<string> labelNets)
    {
        // No channel or template state is passed here, so PlaceOneBlock skips both the template
        // and channel-group branches. The crystal oscillator choice comes from
        // HasSingleDenseOwnerBlock over all the blocks.
        bool useDedicatedCrystalOscillator = HasSingleDenseOwnerBlock(orderedBlocks.Select(block => (IReadOnlyList<DesignPart>)block.Block).ToList());
        return MeasureBlocks(orderedBlocks, topY, crossBlockNets, labelNets, channels: null, templates: null, useDedicatedCrystalOscillator);
    }

    /// <summary>
    /// Content bounding box of a scratch plan at SCRATCH coordinates (origin 0,0),
    /// computed over every symbol box the block engine laid out (via
    /// <c>SymbolBox(part, position, orientation, mirror)</c>), wire endpoints,
    /// power-symbol anchors extended along their host direction, and a small
    /// square around each label anchor. Returns the default box when the plan
    /// holds no graphics. Only used for packing budgets.
    /// </summary>
    private TorlaVo.Core.Geometry.Box2L ScratchContentBox(SchematicLayoutPlan scratch)
    {
        long minX = long.MaxValue, minY = long.MaxValue, maxX = long.MinValue, maxY = long.MinValue;
        // Each call widens the running extents to include the given point.
        void Add(long x, long y)
        {
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
        }

        foreach (PlacedSymbol symbol in scratch.Symbols)
        {
            // A symbol contributes its top-left and bottom-right corners.
            Box2L box = _geom.SymbolBox(symbol.Part, symbol.Position, symbol.Orientation, symbol.Mirror);
            Add(box.Position.X, box.Position.Y);
            Add(box.Right, box.Bottom);
        }
        foreach (PlannedWire wire in scratch.Wires)
        {
            Add(wire.Start.X, wire.Start.Y);
            Add(wire.End.X, wire.End.Y);
        }
        foreach (PlannedPowerSymbol power in scratch.PowerSymbols)
        {
            // Reserve the power symbol's reach along its host-to-symbol direction.
            const long HalfPowerPad = 101600L;
            Add(power.At.X, power.At.Y);
            // The point is extended by HostToSymbolDir scaled by the pad, so the box covers space
            // in the direction the power symbol is drawn.
            Add(power.At.X + power.HostToSymbolDir.X * HalfPowerPad,
                power.At.Y + power.HostToSymbolDir.Y * HalfPowerPad);
        }
        foreach (Vector2L labelAnchor in scratch.Labels.Select(l => l.Position))
        {
            // Small square reservation around each label anchor.
            const long LabelPad = 12700L;
            // A label reserves a square extending LabelPad on every side of its anchor.
            Add(labelAnchor.X - LabelPad, labelAnchor.Y - LabelPad);
            Add(labelAnchor.X + LabelPad, labelAnchor.Y + LabelPad);
        }

        // If minX is still the sentinel, nothing was added and the default box is returned.
        return minX == long.MaxValue ? default : new TorlaVo.Core.Geometry.Box2L(new Vector2L(minX, minY), new Vector2L(maxX - minX, maxY - minY));
    }

    /// <summary>
    /// Deterministic shelf walk over the measured ordered sequence. A block
    /// stacks into the open column when it is no wider than the column and the
    /// stacked height (203200 IU spacing per member) stays within the height
    /// budget, the tallest measured block. Otherwise the column closes; when the
    /// next column would push the shelf past the row width target, the block
    /// first tries an existing column of the current shelf that is wide enough
    /// and has height room, and only then starts a new shelf. A listed instance
    /// in <paramref name="rowBreakBefore"/> always starts a new shelf.
    /// </summary>
    internal static List<PackedShelf> PackShelves(List<MeasuredBlock> measured, long regionGap, long rowWidthTarget, IReadOnlySet<string> rowBreakBefore)
    {
        List<PackedShelf> shelves = [];
        // The height budget is the tallest measured block. Each extra block stacked in a column
        // also adds a fixed spacing of 203200.
        var heightBudget = measured.Count == 0 ? 0L : measured.Max(m => m.Height);
        List<PackedColumn> columns = [];
        List<MeasuredBlock> column = [];
        long columnWidth = 0;
        long columnHeight = 0;
        long shelfWidth = 0;
        long shelfHeight = 0;

        foreach (var m in measured)
        {
            // A row break closes the current shelf before this block. When nothing is open yet,
            // FinishShelf does nothing.
            if (rowBreakBefore.Contains(m.Instance))
            {
                FinishShelf();
            }

            // A block stacks only if it is no wider than the column's first block. Example: with a
            // budget of 1,000,000 and a column height of 400,000, a block of height 300,000 gives
            // 903,200, which fits.
            if (column.Count > 0 && m.Width <= columnWidth
                && columnHeight + 203200L + m.Height <= heightBudget)
            {
                column.Add(m);
                columnHeight += 203200L + m.Height;
                continue;
            }

            // Closing the column adds the region gap plus the column's width to shelfWidth.
            FinishColumn();
            // The width check applies only once the shelf already holds a column, so the first
            // column of a shelf is always accepted, even past the target.
            if (columns.Count > 0 && shelfWidth + regionGap + m.Width > rowWidthTarget)
            {
                // First fit among the closed columns of the current shelf. Adding to one leaves
                // shelfWidth unchanged because the column's width does not grow.
                var sameColumn = columns
                    .FirstOrDefault(packed => packed.Width >= m.Width
                        && packed.Height + 203200L + m.Height <= heightBudget);
                if (sameColumn is not null)
                {
                    sameColumn.Blocks.Add(m);
                    sameColumn.Height += 203200L + m.Height;
                    shelfHeight = Math.Max(shelfHeight, sameColumn.Height);
                    continue;
                }
                // No existing column has room, so the shelf is closed and this block opens the
                // first column of a new one.
                FinishShelf();
            }
            // The block opens a new column, and its width becomes the limit for later stacked
            // blocks.
            column.Add(m);
            columnWidth = m.Width;
            columnHeight = m.Height;
        }
        FinishShelf(); // trailing column flushes the final shelf
        return shelves;

        void FinishColumn()
        {
            if (column.Count == 0)
            {
                return;
            }
            // shelfWidth gains one region gap for every column, including the first column of a
            // shelf.
            columns.Add(new PackedColumn(column, columnWidth) { Height = columnHeight });
            shelfHeight = Math.Max(shelfHeight, columnHeight);
            shelfWidth = shelfWidth + regionGap + columnWidth;
            // Starts a fresh list instead of clearing the one just handed to PackedColumn.
            column = [];
            columnWidth = columnHeight = 0;
        }

        void FinishShelf()
        {
            // Closes any open column first, so its blocks are counted in the shelf.
            FinishColumn();
            if (columns.Count == 0)
            {
                return;
            }
            shelves.Add(new PackedShelf(columns, shelfHeight));
            columns = [];
            shelfWidth = shelfHeight = 0;
        }
    }


    /// <summary>
    /// Synthesized-cohort per-shelf width target: the fixed row width target
    /// minus the region gap, widened to the widest measured block so that a
    /// single block never exceeds its own row.
    /// </summary>
    private static long SynthesizedRowWidthTarget(List<MeasuredBlock> measured, long regionGap)
        => Math.Max(
            measured.Count == 0 ? 0L : measured.Max(m => m.Width),
            SynthesizedRowWidthTargetIu - regionGap);

    private long PlaceOneBlock(SchematicLayoutPlan plan, string instance, IReadOnlyList<DesignPart> block, long x, long topY, HashSet<string> crossBlockNets, HashSet<string> labelNets, List<(string Net, Vector2L At)> pendingFeedLabels, ChannelRealizationState? channels, TemplateRealizationState? templates, bool useDedicatedCrystalOscillator)
    {
        // Placement is tried in order: the template path first, and if TryPlaceTemplatedBlock
        // fails it falls through. Next comes the channel-group member path, then a generic column
        // stack. Level-shift channels and crystal clusters go to the wired channel path. Each path
        // returns the block's right edge.
        if (templates is not null && templates.ByInstance.TryGetValue(instance, out var templateMember) && TryPlaceTemplatedBlock(plan, templates, templateMember, block, x, topY, crossBlockNets, pendingFeedLabels, out var templateRight))
        {
            return templateRight;
        }
        if (channels is not null && channels.ByInstance.TryGetValue(instance, out var member))
        {
            return PlaceChannelGroupMember(plan, channels, member, block, x, topY, crossBlockNets, pendingFeedLabels);
        }
        if (!IsLevelShiftChannel(block) && !IsCrystalCluster(block))
        {
            return PlaceColumnStack(plan, [block], x, topY, _synthesizedPowerEngine, labelNets);
        }
        return PlaceWiredChannel(plan, block, x, topY, crossBlockNets, pendingFeedLabels, useDedicatedCrystalOscillator);
    }

    /// <summary>
    /// The integrator's validated <see cref="ReconciledIntent.ChannelGroups"/>
    /// select members that realize through a SHARED canonical element's block
    /// engine run. Gated on realized-structure ISOMORPHISM
    /// (ChannelIsomorphism: the reconciler proves only requirement coverage,
    /// not that realized nets connect the same parts); groups that fail the
    /// gate are skipped whole.
    /// </summary>
    private static ChannelRealizationState? BuildChannelRealizations(ReconciledIntent honored, IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Block)> blocks)
    {
        // With no intent or no channel groups, there is no state and placement skips the channel
        // path.
        if (ReferenceEquals(honored, null) || honored.ChannelGroups.Count == 0)
        {
            return null;
        }
        // Instance ids must be unique here, because ToDictionary throws on a duplicate key.
        var blocksById = blocks.ToDictionary(b => b.Instance, b => b.Block, StringComparer.Ordinal);
        var state = new ChannelRealizationState();
        foreach (var group in honored.ChannelGroups)
        {
            // Null ids are dropped before validation, so they neither count toward the two-member
            // minimum nor trigger a rejection.
            var ids = group.BlockIds.Where(id => id is not null).ToList();
            // A group is skipped if it has fewer than two members, repeats an id, names an unknown
            // block, or includes a block that an earlier accepted group already claimed. Earlier
            // groups therefore take precedence.
            if (ids.Count < 2 || ids.Distinct(StringComparer.Ordinal).Count() != ids.Count
                || !ids.TrueForAll(blocksById.ContainsKey)
                || ids.Exists(state.ByInstance.ContainsKey))
            {
                s_log.Warning("ChannelGroup [{Members}] skipped at realization: unknown/duplicate/overlapping member ids", string.Join(", ", ids));
                continue;
            }
            // The first member is the canonical block, and it is also mapped against itself.
            var canonicalParts = blocksById[ids[0]];
            // Realizations are staged, so a group is committed completely or not at all.
            var staged = new List<(string Instance, ChannelMemberRealization Member)>(ids.Count);
            bool coherent = true;
            foreach (var id in ids)
            {
                if (!ChannelIsomorphism.TryMapParts(canonicalParts, blocksById[id], out var partMap, out var netMap))
                {
                    s_log.Warning("ChannelGroup [{Members}] skipped at realization: member '{Member}' is not structurally isomorphic to '{Canonical}' (realized parts may have diverged from the reconciled domain)", string.Join(", ", ids), id, ids[0]);
                    coherent = false;
                    break;
                }
                staged.Add((id, new ChannelMemberRealization(ids[0], canonicalParts, partMap, netMap)));
            }
            if (!coherent)
            {
                continue;
            }
            foreach (var (id, member) in staged)
            {
                state.ByInstance[id] = member;
            }
        }
        // Returns null when no group survived, which keeps callers on the ordinary placement path.
        return state.ByInstance.Count == 0 ? null : state;
    }

    private long PlaceChannelGroupMember(SchematicLayoutPlan plan, ChannelRealizationState state, ChannelMemberRealization member, IReadOnlyList<DesignPart> block, long x, long topY, HashSet<string> crossBlockNets, List<(string Net, Vector2L At)> pendingFeedLabels)
    {
        // All members of a group share the fragment laid out for the canonical instance.
        var fragment = CanonicalChannelFragment(state, member);
        long budget = FragmentReach(fragment, member.CanonicalParts).SupplyReachY;
        long ox = LayoutGrid.SnapCoord(x);
        // The snapped topY is moved down by the fragment's supply reach and snapped again. The
        // fragment's build lane is then aligned to that row.
        long oy = LayoutGrid.SnapCoord(LayoutGrid.SnapCoord(topY) + budget) - fragment.BuildLaneY;
        CommitSubstitutedFragment(plan, fragment, ox, oy, member);
        // Feed labels are produced only for level-shift channels and crystal clusters.
        bool signalBetweenBlocks = IsLevelShiftChannel(member.CanonicalParts) || IsCrystalCluster(member.CanonicalParts);
        if (signalBetweenBlocks)
        {
            foreach (var feed in fragment.Feeds)
            {
                // A canonical feed net is renamed to the member's own net; nets without a mapping
                // keep their name.
                var memberNet = member.MemberNetByCanonicalNet.GetValueOrDefault(feed.Net, feed.Net);
                if (crossBlockNets.Contains(memberNet))
                {
                    // Only nets that cross blocks get a pending label, positioned at the feed
                    // point shifted by the member's offset.
                    pendingFeedLabels.Add((memberNet, new Vector2L(feed.At.X + ox, feed.At.Y + oy)));
                }
            }
        }
        // The returned right edge is read from the committed plan, not from the fragment.
        return BlockRight(plan, block);
    }

    private LayoutFragment CanonicalChannelFragment(ChannelRealizationState state, ChannelMemberRealization member)
    {
        // The cache is keyed by canonical instance, so each group's fragment is laid out once and
        // reused by every member.
        if (state.CanonicalFragments.TryGetValue(member.CanonicalInstance, out var cached))
        {
            return cached;
        }
        var engine = IsLevelShiftChannel(member.CanonicalParts) || IsCrystalCluster(member.CanonicalParts)
            ? _channelEngine
            : _synthesizedPowerEngine;
        // The fragment is laid out at the origin with an empty context; member offsets are applied
        // only when it is committed.
        var ctx = new BlockLayoutContext(member.CanonicalParts, _geom, 0, 0, "", [], false, s_noScopes, System.Array.Empty<(Vector2L, string)>());
        var fragment = engine.LayBlock(ctx);
        state.CanonicalFragments[member.CanonicalInstance] = fragment;
        return fragment;
    }

    /// <summary>
    /// Commits a canonical fragment offset by <paramref name="dx"/>/<paramref name="dy"/>
    /// under per-member net substitution.
    /// </summary>
    private static void CommitSubstitutedFragment(SchematicLayoutPlan target, LayoutFragment fragment, long dx, long dy, ChannelMemberRealization member)
    {
        // Every collection in the scratch plan is appended to the target with its coordinates
        // shifted. Nets are renamed where an item carries one; symbols, junctions and no-connects
        // are moved only.
        SchematicLayoutPlan scratch = fragment.Scratch;
        Vector2L Move(Vector2L p) => new(p.X + dx, p.Y + dy);
        string Rename(string net) => member.MemberNetByCanonicalNet.GetValueOrDefault(net, net);
        target.Symbols.AddRange(scratch.Symbols.Select(symbol => symbol with { Position = Move(symbol.Position) }));
        // A wire with no net keeps a null net rather than being passed to Rename.
        target.Wires.AddRange(scratch.Wires.Select(wire => wire with { Start = Move(wire.Start), End = Move(wire.End), Net = wire.Net is null ? null : Rename(wire.Net) }));
        target.Junctions.AddRange(scratch.Junctions.Select(junction => junction with { Position = Move(junction.Position) }));
        target.PowerSymbols.AddRange(scratch.PowerSymbols.Select(power => power with { At = Move(power.At), Net = Rename(power.Net) }));
        target.BoundaryLabels.AddRange(scratch.BoundaryLabels.Select(label => label with { At = Move(label.At), Net = Rename(label.Net) }));
        target.FlagAnchors.AddRange(scratch.FlagAnchors.Select(flag => flag with { FlagOrigin = Move(flag.FlagOrigin), RailPoint = Move(flag.RailPoint), Net = Rename(flag.Net) }));
        target.Labels.AddRange(scratch.Labels.Select(label => label with { Position = Move(label.Position), Net = Rename(label.Net) }));
        target.NoConnects.AddRange(scratch.NoConnects.Select(nc => nc with { Position = Move(nc.Position) }));
    }
}
