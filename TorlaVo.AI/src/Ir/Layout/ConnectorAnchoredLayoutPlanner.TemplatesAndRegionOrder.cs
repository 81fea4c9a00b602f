using TorlaVo.Core.Geometry;
using TorlaVo.AI.Ir.Layout.Channel;
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Passives;
using TorlaVo.AI.Ir.Layout.Combs;
using TorlaVo.AI.Ir.Layout.Engine;
using TorlaVo.AI.Ir.Intent;
using TorlaVo.Specification.Commands;
using Serilog;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>Connector-anchored placer: the anchored connector is fixed, and digital-IC blocks are laid out as wired
/// adjacent channels — the IC, its decaps and series-resistor combs in their exact wired columns, oscillator networks
/// with Y1 beside U1, and level-shifter channels in declared left-to-right direction order — so each receiving pin can
/// run its wire straight across to its driver's pin. Any other block shape falls through to the row fallback.</summary>
public sealed partial class ConnectorAnchoredLayoutPlanner
{
    /// <summary>The honored round's template contract, resolved against the blocks it was recognized on (member → exemplar &
    /// isomorphism map), or null when no online template survives resolution — absent, unverified or sign-mismatched. Resolves
    /// in template order; a block already claimed by an earlier template, a non-exemplar whose map breaks, or a
    /// block of memberRefs a covering exemplar does not hold is skipped with a diagnostic. Everything unresolved (and every
    /// registry-miss block) still goes to the proven per-block lookup — partial application, never whole-plan rejection.</summary>
    private static TemplateRealizationState? BuildTemplateRealizations(
        ReconciledIntent? honored, IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Block)> blocks)
    {
        if (honored == null || honored.Templates.Count == 0) return null;
        var byInstance = blocks.ToDictionary(b => b.Instance, b => b.Block, StringComparer.Ordinal);
        var sigOf = blocks.ToDictionary(b => b.Instance, b => ChannelIsomorphism.Signature(b.Block), StringComparer.Ordinal);
        var state = new TemplateRealizationState(new LlmTemplateStrategy(honored.Templates));
        foreach (var template in honored.Templates)
        {
            // A template is honored only if the strategy resolves its signature back to this same
            // instance. A later template with a duplicate signature that the strategy does not
            // return is skipped here.
            if (template.Signature == null || !ReferenceEquals(state.Strategy.TemplateFor(template.Signature), template)) continue;
            var exemplars = blocks.Where(b => sigOf[b.Instance].Equals(template.Signature, StringComparison.Ordinal))
                .Select(b => b.Instance).ToList();
            var named = new HashSet<string>(StringComparer.Ordinal);
            named.UnionWith(template.SupportPlacements.Where(p => p.SupportRef != null).Select(p => p.SupportRef!));
            named.UnionWith(template.InternalWires.SelectMany(w => new[] { w.FromRef, w.ToRef }).Where(r => r != null)!);
            // The covering exemplar is the first block of this signature that holds every support
            // or wire reference the template names. Its parts become the canonical frame that
            // every other member is mapped onto.
            var covering = exemplars.FirstOrDefault(id => named.All(r => byInstance[id].Any(
                p => p.RefDes.Equals(r, StringComparison.Ordinal))));
            // If any block of this signature is already claimed by an earlier template, the whole
            // template is skipped rather than splitting its members between two templates.
            if (covering == null || exemplars.Exists(state.ByInstance.ContainsKey))
            {
                s_log.Warning("BlockLayoutTemplate '{Signature}' skipped at realization: no exemplar block of its signature " +
                    "contains all named parts, or a covered block is already claimed", template.Signature);
                continue;
            }
            var exemplarParts = byInstance[covering];
            var members = new List<(string Instance, TemplateMemberRealization Realization)>(exemplars.Count);
            var allMapped = true;
            // Every exemplar is mapped, including the covering one, so the covering block also
            // receives a member realization built from its own parts.
            foreach (var instance in exemplars)
            {
                if (!ChannelIsomorphism.TryMapParts(exemplarParts, byInstance[instance],
                        out var partMap, out var netMap))
                {
                    s_log.Warning("BlockLayoutTemplate '{Signature}' skipped at realization: block '{Member}' no longer " +
                        "maps onto exemplar '{Exemplar}' (realized parts may have diverged)",
                        template.Signature, instance, covering);
                    // One failed map abandons the whole template: members are only staged in the
                    // local list and written to state after all of them map, so a partial template
                    // never lands.
                    allMapped = false;
                    break;
                }
                members.Add((instance, new TemplateMemberRealization(
                    template.Signature, new ChannelMemberRealization(covering, exemplarParts,
                        (IReadOnlyDictionary<string, DesignPart>)partMap, (IReadOnlyDictionary<string, string>)netMap))));
            }
            if (!allMapped) continue;
            foreach (var (instance, realization) in members) state.ByInstance[instance] = realization;
        }
        // Null rather than an empty state, so callers can treat "no template claimed any block"
        // the same as "no templates at all".
        return state.ByInstance.Count > 0 ? state : null;
    }

    /// <summary>Lays one block from its sign-verified online template, merging the fragment into the plan at the same left
    /// edge and channel floor as the dispatched block it replaces (so inter-block lanes and labels keep their anchors).
    /// Returns false — committing and publishing nothing — when the realized fragment violates placement clearance or any
    /// wire has no verified-clear route, and the caller then lays the block through the ordinary dispatch; that is the
    /// fidelity gate: not matching geometrically means not claiming, and not claiming is exactly today's behaviour.</summary>
    private bool TryPlaceTemplatedBlock(
        SchematicLayoutPlan plan, TemplateRealizationState state, TemplateMemberRealization member,
        IReadOnlyList<DesignPart> block, long x, long topY,
        HashSet<string> crossBlockNets, List<(string Net, TorlaVo.Core.Geometry.Vector2L At)> pendingFeedLabels,
        out long right)
    {
        // A null fragment is cached per signature, so after the first decline every other block of
        // that signature also returns false without retrying the layout.
        var exemplarFragment = TemplatedFragment(state, member);
        if (exemplarFragment == null)
        {
            right = 0L;
            return false;
        }
        var reach = FragmentReach(exemplarFragment, member.Member.CanonicalParts);
        var snappedX = LayoutGrid.SnapCoord(x);
        // The fragment is laid at origin 0, so its build-lane Y is subtracted after adding the
        // supply reach. This puts the fragment's lane on the same snapped floor that the ordinary
        // dispatch would use for this block.
        var originY = LayoutGrid.SnapCoord(LayoutGrid.SnapCoord(topY) + reach.SupplyReachY) - exemplarFragment.BuildLaneY;
        CommitSubstitutedFragment(plan, exemplarFragment, snappedX, originY, member.Member);
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var feed in exemplarFragment.Feeds)
        {
            // Feeds carry canonical (exemplar) net names. These are translated to this member's
            // nets, and nets missing from the map keep their own name.
            var memberNet = member.Member.MemberNetByCanonicalNet.GetValueOrDefault(feed.Net, feed.Net);
            // Only cross-block nets are labelled, and each member net is labelled once even when
            // several feeds share it.
            if (!crossBlockNets.Contains(memberNet) || !emitted.Add(memberNet)) continue;
            // Feed points are fragment-local, so they are shifted by the same X/Y origin the
            // fragment was committed at.
            pendingFeedLabels.Add((memberNet, new TorlaVo.Core.Geometry.Vector2L(feed.At.X + snappedX, feed.At.Y + originY)));
        }
        right = BlockRight(plan, block);
        return true;
    }

    /// <summary>The member's block laid and template-substituted onto its canonical parts, cached per signature — one
    /// substitution-verified candidate per signature, independent of how many blocks the template covers. The template's
    /// extra feeds are appended to the laid feeds, keeping the first feed per net. Null (and not substituted) when
    /// placements collide or a wire route is not verified clear.</summary>
    private LayoutFragment? TemplatedFragment(TemplateRealizationState state, TemplateMemberRealization member)
    {
        if (state.TemplatedFragments.TryGetValue(member.Signature, out var cached)) return cached;
        // The test observer runs only on a real pass and only on a cache miss, so it reports one
        // realization per signature.
        if (!_trialRun) TorlaVo.AI.Ir.Intent.BlockTemplateRealizer.RealizeObserverForTests.Value?.Invoke(member.Signature);
        var canonicalParts = member.Member.CanonicalParts;
        // Level-shift channels and crystal clusters use the channel engine. Every other templated
        // block uses the synthesized power engine.
        var engine = IsLevelShiftChannel(canonicalParts) || IsCrystalCluster(canonicalParts) ? _channelEngine : _synthesizedPowerEngine;
        // The block is laid at origin with no label nets, scopes or foreign pins, so the result
        // can be shared by every member and offset at commit time.
        var ownContext = new BlockLayoutContext(canonicalParts, _geom, 0L, 0L,
            string.Empty, Array.Empty<string>(), false, s_noScopes, Array.Empty<(TorlaVo.Core.Geometry.Vector2L At, string Net)>());
        var fragment = engine.LayBlock(ownContext);
        var template = state.Strategy.TemplateFor(member.Signature);
        var extraFeeds = new List<FeedPoint>();
        LayoutFragment? produced = null;
        if (template != null && BlockTemplateRealizer.TryApply(fragment.Scratch, canonicalParts, template, _geom, extraFeeds))
        {
            var feeds = fragment.Feeds.Concat(extraFeeds)
                .GroupBy(f => f.Net, StringComparer.Ordinal).Select(g => g.First()).ToList();
            // The measured extent is taken from the scratch content after TryApply, because the
            // template may have moved or added geometry.
            produced = fragment with { Feeds = feeds, MeasuredExtent = ScratchContentBox(fragment.Scratch) };
        }
        else
        {
            s_log.Warning("BlockLayoutTemplate '{Signature}' declined at realization: a placement collided or a wire had no " +
                "verified-clear route; covered blocks fall back to the ordinary dispatch", member.Signature);
        }
        state.TemplatedFragments[member.Signature] = produced;
        return produced;
    }

    /// <summary>
    /// Lays one wired channel block and queues labels for its cross-block feeds. Returns the
    /// block's right edge in the plan.
    /// </summary>
    private long PlaceWiredChannel(SchematicLayoutPlan plan, IReadOnlyList<DesignPart> block,
        long startX, long topY,
        HashSet<string> crossBlockNets,
        List<(string Net, TorlaVo.Core.Geometry.Vector2L At)> pendingFeedLabels,
        bool useDedicatedCrystalOscillator)
    {
        // The block's own cross-block nets, distinct and in ordinal order, handed to the engine as channel label nets.
        var channelNets = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable
            .Where(System.Linq.Enumerable.SelectMany(block, p => p.PinNets.Values), crossBlockNets.Contains).Distinct(StringComparer.Ordinal), n => n, StringComparer.Ordinal));
        var snappedX = LayoutGrid.SnapCoord(startX);
        var context = new BlockLayoutContext(block, _geom, snappedX, 0L,
            string.Empty, channelNets, false, s_noScopes,
            PassiveHubLayout.ForeignPins(plan, _geom));
        // The dedicated crystal engine is used only when the caller asks for it and the block is a
        // crystal cluster. Otherwise the ordinary channel engine is used.
        var engine = useDedicatedCrystalOscillator && IsCrystalCluster(block) ? _crystalChannelEngine : _channelEngine;
        var fragment = engine.LayBlock(context);
        var supplyReachY = FragmentReach(fragment, block).SupplyReachY;
        foreach (var feed in engine.Merge(plan, fragment,
                     LayoutGrid.SnapCoord(LayoutGrid.SnapCoord(topY) + supplyReachY)))
        {
            if (!crossBlockNets.Contains(feed.Net)) continue;
            pendingFeedLabels.Add((feed.Net, feed.At));
        }
        return BlockRight(plan, block);
    }

    /// <summary>Every signal net that touches two or more blocks, minus nets carried by an anchor connector (which
    /// keep the existing external-connection routing).</summary>
    internal static HashSet<string> CrossBlockSignalNets(BoardDesign design)
    {
        var blocksTouching = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var anchored = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in design.Parts)
            foreach (var net in part.PinNets.Values)
            {
                // Nets are counted per block instance. Many pins on one block still count as one
                // block.
                blocksTouching.TryGetValue(net, out var blocks);
                if (blocks == null)
                {
                    blocks = new HashSet<string>(StringComparer.Ordinal);
                    blocksTouching[net] = blocks;
                }
                blocks.Add(part.BlockInstance);
                // A net is dropped if any anchor-connector pin carries it, even when other blocks
                // also touch it.
                if (part.IsAnchorConnector) anchored.Add(net);
            }
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (net, blocks) in blocksTouching)
            if (LayoutNets.IsSignal(net) && blocks.Count > 1 && !anchored.Contains(net))
                result.Add(net);
        return result;
    }

    /// <summary>Every net eligible for connect-by-name labels that either lands on a single pin, or touches two or more
    /// blocks and is not carried by an anchor connector.</summary>
    internal static HashSet<string> ConnectByNameLabelNets(BoardDesign design)
    {
        var pinCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var blocksTouching = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var anchored = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in design.Parts)
            foreach (var net in part.PinNets.Values)
            {
                // The pin count includes every pin on the net across all parts, so a net counts as
                // single-pin only when exactly one pin in the whole design uses it.
                pinCounts[net] = pinCounts.GetValueOrDefault(net) + 1;
                blocksTouching.TryGetValue(net, out var blocks);
                if (blocks == null)
                {
                    blocks = new HashSet<string>(StringComparer.Ordinal);
                    blocksTouching[net] = blocks;
                }
                blocks.Add(part.BlockInstance);
                if (part.IsAnchorConnector) anchored.Add(net);
            }
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (net, blocks) in blocksTouching)
            if (IsConnectByNameLabelEligible(net) && (pinCounts[net] == 1 || (blocks.Count > 1 && !anchored.Contains(net))))
                result.Add(net);
        return result;
    }

    private long PlaceColumnStack(SchematicLayoutPlan plan, IEnumerable<IReadOnlyList<DesignPart>> subBlocks,
        long startX, long topY, BlockLayoutEngine engine, HashSet<string> labelNets)
    {
        var blockY = LayoutGrid.SnapCoord(topY);
        var snappedStartX = LayoutGrid.SnapCoord(startX);
        // Starts at the snapped start X, so an empty subBlocks sequence returns startX snapped.
        var blockRightMax = snappedStartX;
        foreach (var block in subBlocks)
        {
            var context = new BlockLayoutContext(block, _geom, snappedStartX, 0L,
                string.Empty, Array.Empty<string>(), false, s_noScopes,
                Array.Empty<(TorlaVo.Core.Geometry.Vector2L At, string Net)>()) { DenseFaceLocalPower = true, ConnectByNameLabelNets = labelNets };
            var fragment = engine.LayBlock(context);
            var reach = FragmentReach(fragment, block);
            var supplyReach = reach.SupplyReachY;
            var passiveBelowReach = reach.PassiveBelowY;
            var fragmentTopY = LayoutGrid.SnapCoord(blockY + supplyReach);
            engine.Merge(plan, fragment, fragmentTopY);
            blockRightMax = Math.Max(blockRightMax, BlockRight(plan, block));
            // Stack the next block below this block's below-anchor passive reach plus the power row gap.
            blockY = LayoutGrid.SnapCoord(fragmentTopY + passiveBelowReach + PowerRowGap);
        }
        return blockRightMax;
    }

    /// <summary>Orders receivers before sources where a block can be classified from its own parts. Dense owner
    /// blocks consume level shifters and crystal clusters, so their classification anchors the whole page/channel
    /// split instead of participating as an unanchored level-shifter side block.</summary>
    internal static List<IReadOnlyList<DesignPart>> OrderBlocksByRegion(
        IReadOnlyList<IReadOnlyList<DesignPart>> blocks)
    {
        var busNets = BlockSpanningSignalNets(blocks);
        // The crystal-cluster tiebreak applies only when exactly one block contains a dense
        // non-connector part. Otherwise blocks sort by class, then by lowest part reference.
        if (!HasSingleDenseOwnerBlock(blocks))
            return blocks.OrderBy(block => ClassifyBlock(block, null, busNets))
                .ThenBy(LowestRefDes, StringComparer.Ordinal).ToList();
        return blocks.OrderBy(block => ClassifyBlock(block, null, busNets))
            .ThenBy(block => IsCrystalCluster(block) ? 1 : 0)
            .ThenBy(LowestRefDes, StringComparer.Ordinal).ToList();
    }

    private static int IndexOfReference(IReadOnlyList<IReadOnlyList<DesignPart>> blocks,
        IReadOnlyList<DesignPart> block)
    {
        // Matches by reference, not by content, so two blocks with equal parts still resolve to
        // their own index.
        for (var index = 0; index < blocks.Count; index++)
            if (ReferenceEquals(blocks[index], block)) return index;
        return -1;
    }

    /// <summary>The crystal's owner is the one dense non-crystal block sharing both oscillator nets. Shared
    /// generated clocks are not enough: a dense CAN/Ethernet/FPGA block can also share the crystal rail while its
    /// digital refs and level shifter belong with a narrower earlier block, and adjacent-block inference then invents
    /// payload/side seeds before the owner class has formed.</summary>
    private static int? UniqueCrystalOwnerIndex(IReadOnlyList<IReadOnlyList<DesignPart>> blocks, int crystalIndex)
    {
        if (crystalIndex < 0 || crystalIndex >= blocks.Count) return null;
        var oscillator = blocks[crystalIndex].Where(IsCrystalPart).ToList();
        // A block with zero or several crystal parts has no single oscillator and no owner.
        if (oscillator.Count != 1) return null;
        var oscillatorNets = oscillator[0].PinNets.Values.Where(LayoutNets.IsSignal).ToHashSet(StringComparer.Ordinal);
        // Fewer than two distinct signal nets on the crystal means there is no oscillator pair to
        // match.
        if (oscillatorNets.Count < 2) return null;
        var owners = blocks
            .Select((block, index) => (block, index))
            .Where(item => item.index != crystalIndex)
            .Where(item => item.block.Any(part => IsDenseNonConnectorPart(part) &&
                part.PinNets.Values.Where(LayoutNets.IsSignal).Distinct(StringComparer.Ordinal)
                    .Count(oscillatorNets.Contains) >= 2))
            .Select(item => item.index)
            .Take(2)
            .ToList();
        return owners.Count == 1 ? owners[0] : null;
    }

    /// <summary>
    /// A part is dense when it has at least four pin-net entries and is neither a connector nor a
    /// crystal.
    /// </summary>
    private static bool IsDenseNonConnectorPart(DesignPart part) =>
        part.PinNets.Count >= 4 && !DecouplingCapOwnership.IsConnectorPart(part) && !IsCrystalPart(part);

    private static bool HasSingleDenseOwnerBlock(IReadOnlyList<IReadOnlyList<DesignPart>> blocks) =>
        blocks.Count(block => block.Any(IsDenseNonConnectorPart)) == 1;
}
