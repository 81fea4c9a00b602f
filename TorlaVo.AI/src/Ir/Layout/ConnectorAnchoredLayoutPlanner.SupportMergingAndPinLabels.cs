using TorlaVo.AI.Ir.Intent;
using TorlaVo.AI.Ir.Layout.Engine;
using TorlaVo.AI.Ir.Preparation;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// schematic-readability layout planner: places blocks on a shared band grid and
/// wires each block's remaining (non-header-fed) pins to short stub + net-label wires within the block's band, with fan-in combs over shared strips
/// between neighboring bands. Holds an <see cref="IPinGeometry"/> instance so the placement and routing primitives it calls resolve true pin
/// positions.
/// </summary>
public sealed partial class ConnectorAnchoredLayoutPlanner
{
    internal static bool IsWiredChannelEligibleOwner(IReadOnlyList<DesignPart> ownerParts, DesignPart support)
    {
        // Builds the group the support part would join: the owner's current parts plus the
        // support. It qualifies only if that combined group reads as a level-shift channel or a
        // crystal cluster.
        var group = new List<DesignPart>(ownerParts.Count + 1);
        group.AddRange(ownerParts);
        group.Add(support);
        return IsLevelShiftChannel(group) || IsCrystalCluster(group);
    }

    /// <summary>For any decoupling cap whose owner unambiguously resolves (see <see cref="DecouplingCapOwnership"/>), re-seat it into that IC's own
    /// block so it is placed beside the IC it decouples. Caps that can't be resolved to a distinct owner stay where they are, unchanged.</summary>
    private static void MergeDecouplingCapsIntoOwners(SortedDictionary<string, List<DesignPart>> byInstance)
    {
        // Snapshot of every grouped part, taken before anything moves, so the resolver sees the
        // design as it was grouped.
        var all = byInstance.Values.SelectMany(list => list).ToList();
        DecouplingOwnershipResolution resolution = DecouplingCapOwnership.Resolve(all);
        if (resolution.ResolvedOwners.Count == 0)
        {
            return;
        }

        // RefDes is assumed unique across all blocks; a duplicate RefDes makes ToDictionary throw
        // here.
        var partByRefDes = all.ToDictionary(p => p.RefDes, StringComparer.Ordinal);
        foreach (DecouplingCapOwnerResolution capResolution in resolution.Capacitors)
        {
            if (!capResolution.IsResolved || capResolution.OwnerRefDes is null)
            {
                continue;
            }

            DesignPart cap = partByRefDes[capResolution.CapacitorRefDes];
            DesignPart owner = partByRefDes[capResolution.OwnerRefDes];
            // The current block is looked up from byInstance, not from cap.BlockInstance, because
            // an earlier pass may already have moved the part between lists.
            string fromInstance = byInstance.First(pair => pair.Value.Contains(cap)).Key;
            string toInstance = byInstance.First(pair => pair.Value.Contains(owner)).Key;
            // The cap already sits in its owner's block, so nothing moves.
            if (toInstance.Equals(fromInstance, StringComparison.Ordinal))
            {
                continue;
            }

            if (byInstance.TryGetValue(fromInstance, out List<DesignPart>? fromList))
            {
                fromList.Remove(cap);
                // A block emptied by the move is dropped so no empty band gets placed.
                if (fromList.Count == 0)
                {
                    byInstance.Remove(fromInstance);
                }
            }

            if (byInstance.TryGetValue(toInstance, out List<DesignPart>? toList))
            {
                toList.Add(cap);
            }
        }
    }

    /// <summary>P3J: pure electrical-adjacency pass, no metadata/hints. Every passive resolved as a pullup/pulldown (see
    /// <see cref="ComponentRoleClassifier.TryResolvePullup"/>) whose signal net is shared with some transistor part (3+ pins, "Transistor" symbol
    /// library) in a different block gets re-seated into that transistor's block. Ties: lowest pin-count wins, else lexically least RefDes --
    /// deterministic. Zero qualifying neighbor: the passive stays where it already was, nothing moves.</summary>
    private static void MergeLevelShiftPassivesIntoOwners(SortedDictionary<string, List<DesignPart>> byInstance)
    {
        var all = byInstance.Values.SelectMany(list => list).ToList();
        // Only parts with 3 or more pins from a "Transistor" library qualify. Two-pin parts can
        // never own a pull-up here.
        List<DesignPart> transistors = all.Where(p => p.PinNets.Count >= 3 && p.SemanticSymbolLibId.StartsWith("Transistor", StringComparison.Ordinal)).ToList();
        if (transistors.Count == 0)
        {
            return;
        }

        var passiveToNet = new List<(DesignPart Pullup, string SignalNet)>();
        // Sorted by RefDes so pull-ups move in a fixed order, which keeps the result deterministic
        // from run to run.
        foreach (DesignPart part in all.OrderBy(p => p.RefDes, StringComparer.Ordinal))
        {
            if (ComponentRoleClassifier.TryResolvePullup(part, out string signalNet, out _))
            {
                passiveToNet.Add((part, signalNet));
            }
        }

        foreach ((DesignPart pullup, string net) in passiveToNet)
        {
            // Lowest pin count wins, then the lexically least RefDes. The ReferenceEquals check
            // keeps a part from choosing itself.
            DesignPart? best = transistors
                .Where(t => !ReferenceEquals(t, pullup) && t.PinNets.Values.Contains(net, StringComparer.Ordinal))
                .OrderBy(t => t.PinNets.Count)
                .ThenBy(t => t.RefDes, StringComparer.Ordinal)
                .FirstOrDefault();
            // BlockInstance here is the part's own field, not its current list. A passive that an
            // earlier pass moved is still compared and removed under its original instance.
            if (best is null || best.BlockInstance.Equals(pullup.BlockInstance, StringComparison.Ordinal))
            {
                continue;
            }

            // If the source block was already removed or renamed, the passive is still added to
            // the target. It can then sit in two lists, or only in the target.
            if (byInstance.TryGetValue(pullup.BlockInstance, out List<DesignPart>? from))
            {
                from.Remove(pullup);
                if (from.Count == 0)
                {
                    byInstance.Remove(pullup.BlockInstance);
                }
            }

            if (byInstance.TryGetValue(best.BlockInstance, out List<DesignPart>? to))
            {
                to.Add(pullup);
            }
        }
    }

    /// <summary>Crystal load-cap electrical-adjacency pass (same pattern as <see cref="MergeLevelShiftPassivesIntoOwners"/>): every passive
    /// classified as a shunt/load cap (see <see cref="ComponentRoleClassifier.TryResolveShunt"/>) whose signal net is shared with a crystal-like
    /// part (see <see cref="IsCrystalPart"/>) in a different block gets re-seated into that part's block. Ties break on lexically least RefDes;
    /// a cap with no qualifying crystal-like neighbor stays where it already was.</summary>
    private static void MergeCrystalLoadCapsIntoOwners(SortedDictionary<string, List<DesignPart>> byInstance)
    {
        var all = byInstance.Values.SelectMany(list => list).ToList();
        // Despite the name, this holds the individual crystal-like parts, not groups of them.
        List<DesignPart> crystalClusters = all.Where(IsCrystalPart).ToList();
        if (crystalClusters.Count == 0)
        {
            return;
        }

        var passiveToNet = new List<(DesignPart Cap, string SignalNet)>();
        foreach (DesignPart part in all.OrderBy(p => p.RefDes, StringComparer.Ordinal))
        {
            if (ComponentRoleClassifier.TryResolveShunt(part, out string signalNet, out _))
            {
                passiveToNet.Add((part, signalNet));
            }
        }

        foreach ((DesignPart cap, string net) in passiveToNet)
        {
            // Ties break only on RefDes; pin count is not used here, unlike the level-shift pass.
            DesignPart? best = crystalClusters
                .Where(o => !ReferenceEquals(o, cap) && o.PinNets.Values.Contains(net, StringComparer.Ordinal))
                .OrderBy(o => o.RefDes, StringComparer.Ordinal)
                .FirstOrDefault();
            if (best is null || best.BlockInstance.Equals(cap.BlockInstance, StringComparison.Ordinal))
            {
                continue;
            }

            if (byInstance.TryGetValue(cap.BlockInstance, out List<DesignPart>? from))
            {
                from.Remove(cap);
                if (from.Count == 0)
                {
                    byInstance.Remove(cap.BlockInstance);
                }
            }

            if (byInstance.TryGetValue(best.BlockInstance, out List<DesignPart>? to))
            {
                to.Add(cap);
            }
        }
    }

    /// <summary>E-safe realization of the reconciler's advisory <see cref="SupportOwnershipHint"/>s (section 7.4): a hinted support part is re-seated
    /// into its proposed owner block only when <see cref="LayoutIntentReconciler.IsLegalOwnership"/> is true for that exact pairing AND the resulting
    /// group is wired-channel-eligible (<see cref="IsWiredChannelEligibleOwner"/>) AND the support part isn't already in that block. Decoupling caps
    /// are never moved here. Anything else (unsafe pairing, or an owner that won't take wired-channel placement) is a warning + no move -- never an
    /// override.</summary>
    private static void MergeHintedSupportsIntoOwners(SortedDictionary<string, List<DesignPart>> byInstance, ReconciledIntent intent)
    {
        // A null intent counts the same as having no hints.
        IReadOnlyList<SupportOwnershipHint>? hints = intent?.SupportOwnershipHints;
        if (hints is null || hints.Count == 0)
        {
            return;
        }

        foreach (SupportOwnershipHint hint in hints)
        {
            if (hint.SupportRef is null || hint.OwnerBlockId is null)
            {
                s_log.Warning("SupportOwnershipHint '{Support}' -> '{Owner}' skipped at realization: owner block not found", hint.SupportRef, hint.OwnerBlockId);
                continue;
            }

            if (!byInstance.TryGetValue(hint.OwnerBlockId, out List<DesignPart>? ownerParts))
            {
                s_log.Warning("SupportOwnershipHint '{Support}' -> '{Owner}' skipped at realization: owner block not found", hint.SupportRef, hint.OwnerBlockId);
                continue;
            }

            (string Instance, DesignPart Part)? located = LocateGroupedPart(byInstance, hint.SupportRef);
            if (located is null)
            {
                s_log.Warning("SupportOwnershipHint '{Support}' -> '{Owner}' skipped at realization: support part not found", hint.SupportRef, hint.OwnerBlockId);
                continue;
            }

            (string fromInstance, DesignPart support) = located.Value;
            // A hint whose support already sits in its owner block is skipped without a warning.
            if (fromInstance.Equals(hint.OwnerBlockId, StringComparison.Ordinal))
            {
                continue;
            }

            // Any part that resolves as a decoupling cap is left to MergeDecouplingCapsIntoOwners,
            // even when the hint names a different owner.
            if (DecouplingCapOwnership.TryResolveDecouplingCapacitor(support, out _, out _))
            {
                s_log.Warning("SupportOwnershipHint '{Support}' -> '{Owner}' skipped at realization: decoupling ownership is controlled by the typed design relationship resolver", hint.SupportRef, hint.OwnerBlockId);
                continue;
            }

            // Both checks must pass. Eligibility is tested on the owner group as it is before the
            // support is added.
            if (!(LayoutIntentReconciler.IsLegalOwnership(support, ownerParts) && IsWiredChannelEligibleOwner(ownerParts, support)))
            {
                s_log.Warning("SupportOwnershipHint '{Support}' -> '{Owner}' skipped at realization: pairing is not electrically safe or the owner is not wired-channel-eligible", hint.SupportRef, hint.OwnerBlockId);
                continue;
            }

            // Unlike the other passes, the source list is looked up from the located instance, so
            // this always matches where the part really is now.
            List<DesignPart> fromList = byInstance[fromInstance];
            fromList.Remove(support);
            if (fromList.Count == 0)
            {
                byInstance.Remove(fromInstance);
            }

            ownerParts.Add(support);
        }
    }

    /// <summary>
    /// Returns the first block, in key order, whose parts contain the RefDes, or null when no block
    /// has it.
    /// </summary>
    private static (string Instance, DesignPart Part)? LocateGroupedPart(SortedDictionary<string, List<DesignPart>> byInstance, string refDes)
    {
        foreach ((string instance, List<DesignPart> parts) in byInstance)
        {
            DesignPart? match = parts.FirstOrDefault(p => p.RefDes.Equals(refDes, StringComparison.Ordinal));
            if (match is not null)
            {
                return (instance, match);
            }
        }

        return null;
    }

    /// <summary>Reach window for a preparation-produced fragment: strategies whose fragment
    /// carries measured wiring geometry derive the window from <c>fragment.MeasuredExtent</c> relative to <c>fragment.BuildLaneY</c>, so the derived
    /// box and the placed block never diverge. Every other strategy falls back to <see cref="GenericBlockReach"/>, with extra reach below the block
    /// for a dense-IC block (<see cref="IsDenseIcBlock"/>).</summary>
    internal (long SupplyReachY, long PassiveBelowY) FragmentReach(LayoutFragment fragment, IReadOnlyList<DesignPart> block)
    {
        // Measured strategies take their reach from the fragment's own box. For example, with
        // BuildLaneY 1000 and an extent running from Y 400 to Y 1800, below is 600 and above is
        // 800.
        if (s_measuredReachStrategies.Contains(fragment.StrategyId))
        {
            Box2L extent = fragment.MeasuredExtent;
            return (fragment.BuildLaneY - extent.Position.Y, extent.Bottom - fragment.BuildLaneY);
        }

        (long below, long above) = GenericBlockReach(block);
        if (IsDenseIcBlock(block))
        {
            // Dense-IC blocks get one extra 254000 IU below the block, on top of the generic
            // reach.
            below += 254000L;
        }

        return (below, above);
    }

    private bool IsDenseIcBlock(IReadOnlyList<DesignPart> block) => DenseIcClassifier.IsDense(block, _geom);

    /// <summary>Measures the reach a non-level-shift block needs, derived from its parts' symbol boxes at the origin, plus room for stacked
    /// positive-rail labels below the block and ground clearance above it.</summary>
    internal (long BelowReach, long AboveReach) GenericBlockReach(IReadOnlyList<DesignPart> block)
    {
        // Reach starts at no less than ±25400 IU, so even a tiny or empty block keeps a minimum
        // window.
        long minY = -25400L;
        long maxY = 25400L;
        bool hasGround = false;
        var railNames = new HashSet<string>(StringComparer.Ordinal);
        // Boxes are measured with the part at the origin, unrotated and unmirrored. That makes the
        // Y values offsets from the placement lane.
        var origin = new Vector2L(0, 0);
        foreach (DesignPart part in block)
        {
            Box2L box = _geom.SymbolBox(part, origin, 0, MirrorDirection.None);
            minY = Math.Min(minY, box.Position.Y);
            maxY = Math.Max(maxY, box.Bottom);
            railNames.UnionWith(part.PinNets.Values.Where(LayoutNets.IsPositiveRail));
            hasGround |= part.PinNets.Values.Any(LayoutNets.IsGround);
        }

        // Each distinct positive rail beyond the first adds 152400 IU. For example, 3 rails give 2
        // × 152400 = 304800 IU of stagger.
        long stackedRailStagger = Math.Max(0, (railNames.Count - 1)) * 152400L;
        long below = railNames.Count > 0
            ? -minY + 101600L + 50800L + stackedRailStagger
            : -minY;
        // Ground clearance adds 2 × 50800 above the block's lowest edge.
        long above = hasGround ? maxY + 50800L + 50800L : maxY;
        return (below, above);
    }

    private void LabelHeaderPins(SchematicLayoutPlan plan, bool missingWiredOnly = false)
    {
        // Keyed by position and net, so two different nets may share one spot but the same net is
        // never labeled twice at one point.
        var occupied = new HashSet<(Vector2L At, string Net)>();
        foreach (PlacedSymbol placed in plan.Symbols)
        {
            if (!IsHeaderConnector(placed.Part))
            {
                continue;
            }

            bool connectorInHardArea = placed.Part.IsAnchorConnector;
            Box2L boundary = _geom.SymbolBox(placed.Part, placed.Position, placed.Orientation, placed.Mirror);
            // Snapped pin anchors let WireEndpointReachesOutsidePart tell a wire between this
            // connector's own pins apart from a feed wire.
            HashSet<Vector2L> connectorPinAnchors = new(
                placed.Part.PinNets.Keys.Select(k => LayoutGrid.Snap(_geom.PinPosition(placed.Part, k, placed.Position, placed.Orientation, placed.Mirror))));
            foreach (KeyValuePair<string, string> pin in placed.Part.PinNets.OrderBy(static kv => kv.Key, StringComparer.Ordinal))
            {
                Vector2L pinPos = LayoutGrid.Snap(_geom.PinPosition(placed.Part, pin.Key, placed.Position, placed.Orientation, placed.Mirror));
                (bool touchesWire, bool onPinStub) = ClassifyWireTouch(plan, pinPos);
                // A touching wire that never reaches beyond this connector's own pins is not a real feed wire, so the pin still gets labeled.
                bool wireStaysOnPart = touchesWire && !connectorInHardArea && !WireEndpointReachesOutsidePart(plan, pinPos, connectorPinAnchors);
                // A pin already on a stub is never relabeled, in either mode.
                if (onPinStub)
                {
                    continue;
                }

                // In missing-wired-only mode, only wired, soft-area, named, non-NC pins that still
                // lack a name get a label. In the normal mode, pins with a real outgoing feed wire
                // are skipped.
                if (missingWiredOnly ? (!touchesWire || connectorInHardArea || LayoutNets.IsNoConnect(pin.Value) || PlannedNetConnectivity.HasName(plan, pinPos, pin.Value)) : (touchesWire && !connectorInHardArea && !wireStaysOnPart))
                {
                    continue;
                }

                // No-connect pins with no wire get an NC marker instead of a label.
                if (!touchesWire && LayoutNets.IsNoConnect(pin.Value))
                {
                    plan.NoConnects.Add(new PlannedNoConnect(pinPos));
                    continue;
                }

                Vector2L outward = BlockNetRouter.Classify(boundary, pinPos).Outward;
                Vector2L labelPos;
                TextJustifyH labelJustify;
                if (outward.X != 0)
                {
                    // The label sits 50800 IU (two grid units) outward. It is justified away from
                    // the part so the text never runs back over the symbol.
                    labelPos = LayoutGrid.Snap(new Vector2L(pinPos.X + (outward.X * 50800L), pinPos.Y));
                    labelJustify = outward.X > 0 ? TextJustifyH.Left : TextJustifyH.Right;
                }
                else
                {
                    labelPos = LayoutGrid.Snap(new Vector2L(pinPos.X, pinPos.Y + (outward.Y * 50800L)));
                    labelJustify = TextJustifyH.Left;
                }

                if (!occupied.Add((labelPos, pin.Value)))
                {
                    continue;
                }

                // The stub is added only if no existing wire already covers it, to avoid
                // overlapping duplicate wires; a shorter feed leaving the pin along it is extended
                // from its far end instead of drawn over.
                Vector2L stubStart = plan.Wires.Select(w => w.Start == pinPos ? w.End : w.End == pinPos ? w.Start : pinPos)
                    .Where(end => IsStrictlyBetween(end, pinPos, labelPos)).DefaultIfEmpty(pinPos)
                    .MaxBy(end => Math.Abs(end.X - pinPos.X) + Math.Abs(end.Y - pinPos.Y));
                if (!WireCoversSegment(plan, stubStart, labelPos))
                {
                    plan.Wires.Add(new PlannedWire(stubStart, labelPos, null));
                }

                // A ground or positive-rail pin gets a power symbol instead of a net label, except on generic stacked header connectors.
                bool isStackedHeaderSupplyPin = placed.Part.SemanticSymbolLibId.StartsWith("Connector_Generic:Conn_", StringComparison.Ordinal);
                bool isGround = LayoutNets.IsGround(pin.Value);
                bool isRail = LayoutNets.IsPositiveRail(pin.Value);
                if (!isStackedHeaderSupplyPin && (isGround || isRail))
                {
                    // Rail symbols point up (−Y) and ground symbols point down (+Y).
                    plan.PowerSymbols.Add(new PlannedPowerSymbol(
                        pin.Value, labelPos, new Vector2L(0, isRail ? -1 : 1), 0));
                }
                else
                {
                    plan.Labels.Add(new PlannedLabel(pin.Value, labelPos, 0, labelJustify, TextJustifyV.Bottom));
                }
            }
        }
    }

    /// <summary>Completeness pass: every non-header component pin whose net is one of the
    /// design's connect-by-name label nets, and which has no wire reaching beyond its own part, gets a stub wire and a net label at the first clear
    /// stub end (see <see cref="TryFindClearStubEnd"/>). Positions already used by labels, no-connects, power symbols and junctions are avoided.</summary>
    private void LabelUnrealizedComponentSignalPins(SchematicLayoutPlan plan, BoardDesign design)
    {
        // Only nets from the design's connect-by-name set are considered, so rails, ground and NC
        // are never labeled here.
        HashSet<string> emittedNets = ConnectByNameLabelNets(design);
        HashSet<Vector2L> occupied = new();
        foreach (PlannedLabel label in plan.Labels)
        {
            occupied.Add(label.Position);
        }

        foreach (PlannedNoConnect noConnect in plan.NoConnects)
        {
            occupied.Add(noConnect.Position);
        }

        foreach (PlannedPowerSymbol power in plan.PowerSymbols)
        {
            occupied.Add(power.At);
        }

        foreach (PlannedJunction junction in plan.Junctions)
        {
            occupied.Add(junction.Position);
        }

        foreach (PlacedSymbol placed in plan.Symbols)
        {
            if (IsHeaderConnector(placed.Part))
            {
                continue;
            }

            Box2L boundary = _geom.SymbolBox(placed.Part, placed.Position, placed.Orientation, placed.Mirror);
            // Unlike LabelHeaderPins, these anchors and pin positions are not snapped to the grid.
            HashSet<Vector2L> componentPinAnchors = placed.Part.PinNets.Keys
                .Select(key => _geom.PinPosition(placed.Part, key, placed.Position, placed.Orientation, placed.Mirror))
                .ToHashSet();
            var labelled = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> pin in placed.Part.PinNets.OrderBy(static kv => kv.Key, StringComparer.Ordinal))
            {
                string net = pin.Value;
                if (!emittedNets.Contains(net))
                {
                    continue;
                }

                Vector2L pinPos = _geom.PinPosition(placed.Part, pin.Key, placed.Position, placed.Orientation, placed.Mirror);
                (bool touchesWire, bool onPinStub) = ClassifyWireTouch(plan, pinPos);
                bool wireStaysOnPart = touchesWire && !WireEndpointReachesOutsidePart(plan, pinPos, componentPinAnchors);
                // Skips pins on a stub and pins whose wire already leaves the part, since those
                // are already connected.
                if (onPinStub || (touchesWire && !wireStaysOnPart))
                {
                    continue;
                }

                // `labelled` stops the same net from getting a second label on this part once a pin whose wire stays on the part was labeled.
                if (labelled.Contains(net) || !occupied.Add(pinPos))
                {
                    continue;
                }

                Vector2L outward = BlockNetRouter.Classify(boundary, pinPos).Outward;
                // If no clear slot is found, the pin is left unlabeled rather than forced onto a
                // cluttered spot.
                if (!TryFindClearStubEnd(plan, occupied, pinPos, outward, out Vector2L stubEnd))
                {
                    continue;
                }

                TextJustifyH labelJustify = outward.X < 0 ? TextJustifyH.Right : TextJustifyH.Left;
                plan.Wires.Add(new PlannedWire(pinPos, stubEnd, null));
                plan.Labels.Add(new PlannedLabel(net, stubEnd, 0, labelJustify, TextJustifyV.Bottom));
                if (wireStaysOnPart)
                {
                    labelled.Add(net);
                }
            }
        }
    }

    /// <summary>Finds a free net label position outward from a pin, starting two grid units out and stepping one unit further each time (up to
    /// eight extra steps). A candidate must not be occupied, must not touch any wire, and the stub from the pin to it must not pass through a
    /// foreign wire endpoint or an occupied marker. Gives up at once if the nearest slot is already occupied. The found position is added to
    /// <paramref name="occupied"/>.</summary>
    internal static bool TryFindClearStubEnd(SchematicLayoutPlan plan, HashSet<Vector2L> occupied, Vector2L at, Vector2L outward, out Vector2L stubEnd)
    {
        // Candidates run from 50800 IU (k=0) up to 50800 + 8 × 25400 = 254000 IU (k=8).
        for (int k = 0; k <= 8; k++)
        {
            long distance = 50800L + (k * 25400L);
            var candidate = new Vector2L(at.X + (outward.X * distance), at.Y + (outward.Y * distance));
            if (occupied.Contains(candidate))
            {
                // If the nearest slot is taken, farther slots are not tried, because any longer
                // stub would pass through that occupied point.
                if (k == 0)
                {
                    break;
                }

                continue;
            }

            (bool insideSymbol, bool onPinStub) = ClassifyWireTouch(plan, candidate);
            if (!insideSymbol && !onPinStub && !SegmentInteriorHasForeignWireEndpoint(plan, at, candidate) && !SegmentInteriorHasOccupiedMarker(occupied, at, candidate))
            {
                occupied.Add(candidate);
                stubEnd = candidate;
                return true;
            }
        }

        stubEnd = default;
        return false;
    }

    /// <summary>Whether any wire endpoint lies strictly inside the stub segment from <paramref name="at"/> to <paramref name="candidate"/>, so the
    /// stub's drawn line would run into a different net's wire even when <paramref name="candidate"/> itself is a clean point.</summary>
    private static bool SegmentInteriorHasForeignWireEndpoint(SchematicLayoutPlan plan, Vector2L at, Vector2L candidate)
    {
        return plan.Wires.Any(w => IsStrictlyBetween(w.Start, at, candidate) || IsStrictlyBetween(w.End, at, candidate));
    }

    /// <summary>Whether any already occupied position (another label, marker or pin) lies strictly inside the stub segment from
    /// <paramref name="at"/> to <paramref name="candidate"/>, so the stub would run straight through an unrelated label.</summary>
    private static bool SegmentInteriorHasOccupiedMarker(HashSet<Vector2L> occupied, Vector2L at, Vector2L candidate)
    {
        return occupied.Any(p => IsStrictlyBetween(p, at, candidate));
    }

    private static bool IsStrictlyBetween(Vector2L point, Vector2L a, Vector2L b)
    {
        // Endpoints don't count, so a stub may legitimately start or end on a wire end.
        if (point == a || point == b)
        {
            return false;
        }

        if (a.X == b.X && point.X == a.X)
        {
            return point.Y > Math.Min(a.Y, b.Y) && point.Y < Math.Max(a.Y, b.Y);
        }

        if (a.Y == b.Y && point.Y == a.Y)
        {
            return point.X > Math.Min(a.X, b.X) && point.X < Math.Max(a.X, b.X);
        }

        // Only axis-aligned segments are tested. Diagonal segments never report a point as
        // between.
        return false;
    }

    /// <summary>Nets that may get a whole-design <c>connect_by_name</c> label: anything but no-connects, positive rails and ground.</summary>
    private static bool IsConnectByNameLabelEligible(string net) => !LayoutNets.IsNoConnect(net) && !LayoutNets.IsPositiveRail(net) && !LayoutNets.IsGround(net);

    /// <summary>Whether a right-justified label for <paramref name="net"/> placed two grid units left of <paramref name="target"/> would overlap
    /// (within the readable gap) an already chosen label of the SAME net, so the two would read as one merged label. Only suppresses an exact
    /// same-net repeat.</summary>
    private static bool FeedNetAlreadyLabeledNearby(SchematicLayoutPlan plan, Vector2L target, string net, out PlannedLabel? nearbyLabel)
    {
        nearbyLabel = null;
        (long left, long bottom, long right, long top) candidate = LabelTextBox(LayoutGrid.Snap(new Vector2L(target.X - 50800L, target.Y)), net, TextJustifyH.Right);
        foreach (PlannedLabel existing in plan.Labels)
        {
            // Only labels of the same net can suppress this one. Nearby labels of other nets are
            // ignored.
            if (!existing.Net.Equals(net, StringComparison.Ordinal))
            {
                continue;
            }

            (long left, long bottom, long right, long top) existingBox = LabelTextBox(existing.Position, existing.Net, existing.JustifyH);
            if (LayoutBoxGeometry.BoxesOverlapWithGap(candidate, existingBox, LabelReadableGapIu))
            {
                nearbyLabel = existing;
                return true;
            }
        }

        return false;
    }
}
