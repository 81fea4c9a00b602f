/*
 * Lays out measured schematic blocks as a floorplan and scores block orders for that layout.
 * Blocks are ordered by intent and measured. If their summed width plus gaps fits the row-width
 * target and no row breaks were requested, they go left to right in one row. Otherwise they are
 * packed into shelves of columns; when there is no intent, they are first reordered by a greedy
 * local search. The search scores each order by the spread of packed block centers per shared net.
 * It also counts how many two-pin support parts sit far from their owning device. Scoring and
 * placement both derive the gap and row-width target from the blocks, so scores follow the same
 * packing.
 */
using TorlaVo.AI.Ir.Intent;
using TorlaVo.Core.DesignQuality.Rules;
using TorlaVo.Core.Geometry;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Deterministic floorplanning engine: single-row block layout or multi-region bin-packing synthesis.
/// </summary>
public sealed partial class ConnectorAnchoredLayoutPlanner {
	#region architecture-aware synthesized floorplan

	/// <summary>
	/// Green-anchored floorplan (per-block layout,
	/// actual content-width synthesis / multi-region bin-packing).
	///
	/// Each block is measured independently. When the content-width of all blocks plus the
	/// region gaps fits the row-width target and no row breaks are requested, the blocks are
	/// placed left-to-right in a single row.
	///
	/// Otherwise multi-region bin-packing groups the blocks into rows via deterministic
	/// shelf packing; without a reconciled intent the block sequence is optimized first.
	/// </summary>
	private void PlaceSynthesizedFloorplan(
		SchematicLayoutPlan plan,
		IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Block)> blocks,
		long columnX,
		long topY,
		BoardDesign design,
		List<(string Label, Vector2L Pos)> pendingFeedLabels) {
		// Both net sets are computed once and passed to every measuring and placing call, so all
		// blocks see the same nets.
		var localNets = CrossBlockSignalNets(design);
		var portLabeledNets = ConnectByNameLabelNets(design);

		var blocksOnly = blocks.Select(b => b.Block).ToList();
		// One gap is derived from the whole block set. It separates blocks in the single row and
		// columns within a shelf.
		var regionGap = SynthesizedRegionGap(blocksOnly);
		var legacyShelfPacking = HasSingleDenseOwnerBlock(blocksOnly);
		// A null intent means no reconciled intent was found; that later decides whether the
		// optimizer may reorder blocks.
		var (orderedBlocks, rowBreaks, intent) = OrderBlocksForIntent(blocks);

		// Realizations are built once from the intent order and reused by every placement, even
		// after the optimizer reorders blocks.
		ChannelRealizationState channelRealizations = BuildChannelRealizations(intent, orderedBlocks);
		TemplateRealizationState templateRealizations = BuildTemplateRealizations(intent, orderedBlocks);

		var measured = MeasureBlocks(orderedBlocks, topY,
			localNets, portLabeledNets, channelRealizations, templateRealizations, legacyShelfPacking);
		// Widths plus one gap between each adjacent pair; for example, widths 1000, 2000 and 1500
		// with gap 200 give 4500 + 2 * 200 = 4900.
		var totalContentWidth = measured.Sum(m => m.Width) + (measured.Count - 1) * regionGap;
		// Any requested row break forces the shelf path, even when everything would fit in one
		// row.
		if (totalContentWidth <= SynthesizedRowWidthTargetIu && rowBreaks.Count == 0) {
			var x = LayoutGrid.SnapCoord(columnX);
			foreach (var (instance, block) in orderedBlocks) {
				// The value PlaceOneBlock returns, plus the gap, snapped to the grid, becomes the
				// next block's left x.
				x = LayoutGrid.SnapCoord(PlaceOneBlock(plan, instance, block, x, topY, localNets, portLabeledNets,
					pendingFeedLabels, channelRealizations, templateRealizations, legacyShelfPacking) + regionGap);
			}
			return;
		}

		// An intent order is kept as given; only intent-free sequences are reordered.
		if (intent is null) {
			var optimizerNets = new HashSet<string>(localNets, StringComparer.Ordinal);
			// The optimizer nets are the design's cross-block nets plus nets spanning the measured
			// blocks, matched ordinally, the same set the public FloorplanCost builds.
			optimizerNets.UnionWith(BlockSpanningSignalNets(measured.Select(m => m.Block).ToList()));
			measured = OptimizeBlockSequence(measured, optimizerNets);
		}

		// The target is recomputed after reordering because it depends on the measured sequence.
		var rowWidthTarget = SynthesizedRowWidthTarget(measured, regionGap);
		var shelves = PackShelves(measured, regionGap, rowWidthTarget, rowBreaks);
		foreach (var (block, x, y) in WalkShelfPositions(shelves, regionGap, columnX, topY)) {
			// The walker snaps x and the shelf y; the block's own vertical offset is added before
			// the final snap.
			PlaceOneBlock(plan, block.Instance, block.Block, x, LayoutGrid.SnapCoord(y + block.YOffset),
				localNets, portLabeledNets, pendingFeedLabels, channelRealizations, templateRealizations, legacyShelfPacking);
		}
	}

	/// <summary>Grid-snapped top-left position of every packed block, shelf by shelf and column by column.</summary>
	private static IEnumerable<(MeasuredBlock Block, long X, long Y)> WalkShelfPositions(
		List<PackedShelf> shelves, long regionGap, long columnX, long topY) {
		// Shelves stack downward, columns run left to right inside a shelf, and blocks stack
		// downward inside a column. The walk is lazy, so positions are computed as the caller
		// iterates.
		var y = LayoutGrid.SnapCoord(topY);
		foreach (var shelf in shelves) {
			var x = LayoutGrid.SnapCoord(columnX);
			foreach (var column in shelf.Columns) {
				var columnY = y;
				foreach (var block in column.Blocks) {
					yield return (block, x, columnY);
					// Vertical spacing is a fixed 203200 IU, while horizontal spacing between
					// columns uses regionGap.
					columnY = LayoutGrid.SnapCoord(columnY + block.Height + 203200L);
				}
				x = LayoutGrid.SnapCoord(x + column.Width + regionGap);
			}
			// A shelf at y 0 with height 1,000,000 puts the next shelf at the snapped value of
			// 1,203,200.
			y = LayoutGrid.SnapCoord(y + shelf.Height + 203200L);
		}
	}
	#endregion architecture-aware synthesized floorplan

	#region private

	#region co-optimized floorplan engine

	/// <summary>
	/// Centroid-spread of connected blocks: for each cross-block signal net, take the bounding
	/// rectangle of the packed centers of the blocks it touches and add its half-perimeter,
	/// weighted by the number of those blocks. Lower is better. Deterministic on IU-derived centroids.
	/// </summary>
	internal static long FloorplanCost(
		IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Block)> sequence,
		IReadOnlyList<MeasuredBlock> measured,
		BoardDesign design) {
		ArgumentNullException.ThrowIfNull(sequence);
		ArgumentNullException.ThrowIfNull(measured);
		ArgumentNullException.ThrowIfNull(design);

		// The net set is the union of the design's cross-block nets and nets spanning the given
		// blocks.
		var blocksOnly = sequence.Select(b => b.Block).ToList();
		var nets = CrossBlockSignalNets(design);
		nets.UnionWith(BlockSpanningSignalNets(blocksOnly));
		return FloorplanCost(sequence, measured, nets);
	}

	internal static long FloorplanCost(
		IReadOnlyList<(string Instance, IReadOnlyList<DesignPart> Block)> sequence,
		IReadOnlyList<MeasuredBlock> measured,
		HashSet<string> nets) {
		ArgumentNullException.ThrowIfNull(sequence);
		ArgumentNullException.ThrowIfNull(measured);
		ArgumentNullException.ThrowIfNull(nets);

		// ToDictionary throws on duplicate instance names, and the lookup below throws if the
		// sequence names an instance missing from measured. Measured may be in any order; the
		// sequence decides the packing order.
		var byInstance = measured.ToDictionary(m => m.Instance, m => m, StringComparer.Ordinal);
		var ordered = sequence.Select(b => byInstance[b.Instance]).ToList();
		var regionGap = SynthesizedRegionGap(sequence.Select(b => b.Block).ToList());
		var rowWidthTarget = SynthesizedRowWidthTarget(ordered, regionGap);
		// Scoring packs with no row breaks and at the origin, so the centers are relative and only
		// their differences matter.
		var centers = PackedBlockCenters(PackShelves(ordered, regionGap, rowWidthTarget, s_noRowBreaks), regionGap);

		var instancesByNet = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
		foreach (var (instance, block) in sequence) {
			// Each block's nets are taken once; only nets in the given set are indexed.
			foreach (var net in block.SelectMany(p => p.PinNets.Values).Distinct(StringComparer.Ordinal)) {
				if (!nets.Contains(net)) continue;
				if (!instancesByNet.TryGetValue(net, out var instances)) {
					instances = new HashSet<string>(StringComparer.Ordinal);
					instancesByNet[net] = instances;
				}
				instances.Add(instance);
			}
		}

		var cost = 0L;
		foreach (var instances in instancesByNet.Values) {
			var minX = long.MaxValue;
			var maxX = long.MinValue;
			var minY = long.MaxValue;
			var maxY = long.MinValue;
			foreach (var instance in instances) {
				var (x, y) = centers[instance];
				minX = Math.Min(minX, x);
				maxX = Math.Max(maxX, x);
				minY = Math.Min(minY, y);
				maxY = Math.Max(maxY, y);
			}
			// Cost is the bounding-box width plus height of the block centers, times the number of
			// blocks. Centers (0,0) and (3000,4000) give 2 * 7000 = 14000. A net on one block adds
			// 0.
			cost += instances.Count * (maxX - minX + (maxY - minY));
		}
		return cost;
	}

	private static Dictionary<string, (long X, long Y)> PackedBlockCenters(List<PackedShelf> shelves, long regionGap) {
		var centers = new Dictionary<string, (long X, long Y)>(StringComparer.Ordinal);
		foreach (var (block, x, y) in WalkShelfPositions(shelves, regionGap, 0L, 0L)) {
			// Integer division gives the center; an odd width rounds down.
			centers[block.Instance] = (x + block.Width / 2, y + block.Height / 2);
		}
		return centers;
	}

	/// <summary>Number of support parts packed farther than the locality radius from every owner.</summary>
	internal static int SupportOwnerLocalityOccurrenceCount(List<MeasuredBlock> sequence) {
		ArgumentNullException.ThrowIfNull(sequence);
		return SupportOwnerLocalityOccurrenceCount(sequence, IdentifySupportOwnerRelationships(sequence));
	}

	private static int SupportOwnerLocalityOccurrenceCount(
		List<MeasuredBlock> sequence, List<SupportOwnerRelationship> relationships) {
		// Returning early skips packing when no support has an owner.
		if (relationships.Count == 0) return 0;

		var regionGap = SynthesizedRegionGap(sequence.Select(block => block.Block).ToList());
		var rowWidthTarget = SynthesizedRowWidthTarget(sequence, regionGap);
		var centers = PackedBlockCenters(PackShelves(sequence, regionGap, rowWidthTarget, s_noRowBreaks), regionGap);
		// Locality radius of 1,100,000 IU, compared squared.
		const long maxSquaredDistance = 1_100_000L * 1_100_000L;
		var occurrences = 0;
		foreach (var relationship in relationships) {
			var squaredDistance = SquaredDistance(
				centers[relationship.SupportInstance], centers[relationship.FirstOwnerInstance]);
			var secondOwner = relationship.SecondOwnerInstance;
			if (secondOwner is not null) {
				squaredDistance = Math.Min(squaredDistance,
					SquaredDistance(centers[relationship.SupportInstance], centers[secondOwner]));
			}
			// The nearer owner counts, and a support exactly at the radius is not counted.
			if (squaredDistance > maxSquaredDistance) occurrences++;
		}
		return occurrences;
	}

	private static List<SupportOwnerRelationship> IdentifySupportOwnerRelationships(List<MeasuredBlock> blocks) {
		// Maps each non-blank net to the instances holding an IC owner part on it; an instance
		// appears once per matching pin.
		var icPinInstancesByNet = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		var connectorNets = new HashSet<string>(StringComparer.Ordinal);
		foreach (var block in blocks) {
			foreach (var part in block.Block) {
				if (DecouplingCapOwnership.IsConnectorPart(part)) {
					// Nets of connector parts are collected for the owner lookup.
					connectorNets.UnionWith(part.PinNets.Values.Where(net => !string.IsNullOrWhiteSpace(net)));
				}
				if (SupportOwnershipClassification.IsIcOwnerRefDes(part.RefDes, part.PinNets.Count)) {
					foreach (var net in part.PinNets.Values.Where(net => !string.IsNullOrWhiteSpace(net))) {
						if (!icPinInstancesByNet.TryGetValue(net, out var instances)) {
							instances = new List<string>();
							icPinInstancesByNet[net] = instances;
						}
						instances.Add(block.Instance);
					}
				}
			}
		}
		var semanticDevicesByNet = IndexSemanticOwnerDevices(blocks);

		var relationships = new List<SupportOwnerRelationship>();
		foreach (var block in blocks) {
			foreach (var part in block.Block) {
				// Only two-pin support parts can have an owner.
				if (!SupportOwnershipClassification.IsSupportRefDes(part.RefDes) || part.PinNets.Count != 2) continue;
				// Sorting pins by key gives a fixed first and second net, so the owner search is
				// the same on every run.
				var pinNets = part.PinNets
					.OrderBy(pin => pin.Key, StringComparer.Ordinal)
					.Select(pin => pin.Value)
					.ToList();
				var lookup = new OwnerLookup { icPinInstancesByNet = icPinInstancesByNet, connectorNets = connectorNets, semanticDevicesByNet = semanticDevicesByNet };
				// The owner is searched from each side, with the other net as the opposite net.
				var firstOwner = SupportOwnerInstance(part, pinNets[0], pinNets[1], ref lookup);
				var secondOwner = SupportOwnerInstance(part, pinNets[1], pinNets[0], ref lookup);
				if (firstOwner is null && secondOwner is null) continue;
				// If only the second side finds an owner, it moves to the first slot, so
				// FirstOwnerInstance is never null. The support is recorded by its block instance,
				// so each part adds its own relationship.
				relationships.Add(firstOwner is not null
					? new SupportOwnerRelationship(block.Instance, firstOwner, secondOwner)
					: new SupportOwnerRelationship(block.Instance, secondOwner!, null));
			}
		}
		return relationships;
	}

	private static Dictionary<string, List<(string Instance, DesignPart Device)>> IndexSemanticOwnerDevices(
		List<MeasuredBlock> blocks) {
		// Indexes crystal, transistor and LED owner devices under every non-blank net they touch.
		var devicesByNet = new Dictionary<string, List<(string Instance, DesignPart Device)>>(StringComparer.Ordinal);
		foreach (var block in blocks) {
			foreach (var part in block.Block) {
				var pinCount = part.PinNets.Count;
				if (!SupportOwnershipClassification.IsCrystalSemanticOwner(part.RefDes, part.SymbolLibId, pinCount) &&
					!SupportOwnershipClassification.IsTransistorSemanticOwner(part.RefDes, part.SymbolLibId, pinCount) &&
					!SupportOwnershipClassification.IsLedSemanticOwner(part.RefDes, part.SymbolLibId, pinCount)) {
					continue;
				}
				foreach (var net in part.PinNets.Values.Where(net => !string.IsNullOrWhiteSpace(net))) {
					if (!devicesByNet.TryGetValue(net, out var devices)) {
						devices = new List<(string Instance, DesignPart Device)>();
						devicesByNet[net] = devices;
					}
					devices.Add((block.Instance, part));
				}
			}
		}
		return devicesByNet;
	}

	private static string? SemanticOwnerInstance(
		DesignPart support,
		string ownerNet,
		string oppositeNet,
		Dictionary<string, List<(string Instance, DesignPart Device)>> semanticDevicesByNet) {
		var crystalLoad = SupportOwnershipClassification.IsCrystalLoadSupportRole(support.RefDes, oppositeNet);
		var levelShiftPullup = SupportOwnershipClassification.IsLevelShiftPullupSupportRole(support.RefDes, oppositeNet);
		// A level-shift pull-up match excludes the LED-series role.
		var ledSeries = !levelShiftPullup && SupportOwnershipClassification.IsLedSeriesSupportRole(support.RefDes);
		if (!crystalLoad && !levelShiftPullup && !ledSeries) return null;

		// An LED series part is matched to the device on its opposite net; crystal loads and
		// pull-ups use the owner net.
		var functionalNet = ledSeries ? oppositeNet : ownerNet;
		if (!semanticDevicesByNet.TryGetValue(functionalNet, out var candidates)) return null;
		var qualified = candidates
			.Where(candidate => IsQualifiedFunctionalDevice(candidate.Device, crystalLoad, levelShiftPullup))
			.ToList();
		// A qualifying device must be unique on the net; zero or several give no owner.
		if (qualified.Count != 1) return null;

		if (ledSeries) {
			// The LED's first net other than the functional net must be ground or a positive rail.
			// If all its pins share the functional net, no owner is returned.
			var returnNet = qualified[0].Device.PinNets.Values
				.FirstOrDefault(net => !net.Equals(functionalNet, StringComparison.Ordinal));
			if (returnNet is null || (!LayoutNets.IsGround(returnNet) && !LayoutNets.IsPositiveRail(returnNet))) {
				return null;
			}
		}
		return qualified[0].Instance;
	}

	/// <summary>
	/// Matches the device class to the role: crystal for a load, transistor for a pull-up,
	/// otherwise LED.
	/// </summary>
	private static bool IsQualifiedFunctionalDevice(DesignPart device, bool crystalLoad, bool levelShiftPullup) {
		var pinCount = device.PinNets.Count;
		if (crystalLoad) {
			return SupportOwnershipClassification.IsCrystalSemanticOwner(device.RefDes, device.SymbolLibId, pinCount);
		}
		if (levelShiftPullup) {
			return SupportOwnershipClassification.IsTransistorSemanticOwner(device.RefDes, device.SymbolLibId, pinCount);
		}
		return SupportOwnershipClassification.IsLedSemanticOwner(device.RefDes, device.SymbolLibId, pinCount);
	}

	/// <summary>
	/// Squared distance lets callers compare against a squared radius without a square root.
	/// </summary>
	private static long SquaredDistance((long X, long Y) first, (long X, long Y) second) {
		var dx = first.X - second.X;
		var dy = first.Y - second.Y;
		return dx * dx + dy * dy;
	}

	/// <summary>
	/// Enumerate the floorplan candidate space anchored at the seed:
	/// 1. Blocks in the pinned prefix keep their positions.
	/// 2. Adjacent swap: exchange positions i ↔ i+1 (i ≥ prefixLen).
	/// 3. Two-element swap: i &lt; j, both ≥ prefixLen.
	/// 4. Block-reinsert: move block i to j, both ≥ prefixLen.
	/// First improvement (in candidate order) is accepted, up to
	/// n*n iterations or until no candidate improves.
	/// </summary>
	internal static List<ConnectorAnchoredLayoutPlanner.MeasuredBlock> OptimizeBlockSequence(
		List<ConnectorAnchoredLayoutPlanner.MeasuredBlock> seed, HashSet<string> nets) {
		ArgumentNullException.ThrowIfNull(seed);
		ArgumentNullException.ThrowIfNull(nets);

		// The seed is copied, so the caller's list is never changed.
		var current = new List<ConnectorAnchoredLayoutPlanner.MeasuredBlock>(seed);
		var prefixLen = PinnedPrefixLength(current);
		var n = current.Count;
		// Fewer than two free blocks leave nothing to permute; the copy is returned.
		if (n - prefixLen < 2) return current; // not enough free blocks to permute
		// Crystal-owner cohesion is enforced only when there is a single dense owner block and the
		// seed already keeps that cohesion.
		var preserveCrystalOwnerCohesion =
			HasSingleDenseOwnerBlock(current.Select(block => block.Block).ToList()) &&
			PreservesCrystalOwnerCohesion(current);
		// The seed's packed size and support-locality count are the baselines passed to TryAccept.
		var (packedWidth, packedHeight) = PackedBoxSize(current);
		var supportOwners = IdentifySupportOwnerRelationships(current);
		var seedSupportLocalityOccurrences = SupportOwnerLocalityOccurrenceCount(current, supportOwners);
		var bestCost = CostOf(current, nets);
		// The cap is computed in long; six blocks allow at most 36 accepted moves.
		var maxIterations = (long)n * n;

		// Greedy local-search improvement under the deterministic scorer.
		for (var iter = 0L; iter < maxIterations; iter++) {
			var accepted = FindFirstImprovement(
				current, bestCost, prefixLen, nets, packedWidth, packedHeight,
				preserveCrystalOwnerCohesion, supportOwners, seedSupportLocalityOccurrences);

			// No accepted candidate means a local optimum, so the search stops before the cap.
			if (accepted is null) break;
			current = accepted.Value.Sequence;
			bestCost = accepted.Value.Cost;
		}

		return current;
	}

	/// <summary>
	/// Find the first accepted candidate across the three neighborhoods (swap, 2-swap, reinsert).
	/// Candidates are tried in deterministic enumeration order.
	/// </summary>
	private static (List<MeasuredBlock> Sequence, long Cost)? FindFirstImprovement(
		List<MeasuredBlock> current,
		long currentCost,
		int prefixLen,
		HashSet<string> nets,
		long seedWidth,
		long seedHeight,
		bool preserveCrystalOwnerCohesion,
		List<SupportOwnerRelationship> supportOwners,
		int seedSupportLocalityOccurrences) {
		var n = current.Count;

		// Adjacent swaps are tried first. TryAccept returns a cost for an accepted candidate and
		// null otherwise.
		for (var i = prefixLen; i <= n - 2; i++) {
			var candidate = SwapCopy(current, i, i + 1);
			var cost = TryAccept(candidate, currentCost, nets, seedWidth, seedHeight,
				preserveCrystalOwnerCohesion, supportOwners, seedSupportLocalityOccurrences);
			// The first accepted candidate is returned at once; later candidates in this pass are
			// not scored.
			if (cost.HasValue) return (candidate, cost.Value);
		}

		for (var i = prefixLen; i <= n - 2; i++) {
			for (var j = i + 1; j <= n - 1; j++) {
				var candidate = SwapCopy(current, i, j);
				var cost = TryAccept(candidate, currentCost, nets, seedWidth, seedHeight,
					preserveCrystalOwnerCohesion, supportOwners, seedSupportLocalityOccurrences);
				if (cost.HasValue) return (candidate, cost.Value);
			}
		}

		// Reinsertion moves the block at from to index to, shifting the blocks between them.
		for (var from = prefixLen; from <= n - 1; from++) {
			for (var to = prefixLen; to <= n - 1; to++) {
				if (to == from) continue;
				var candidate = ReinsertCopy(current, from, to);
				var cost = TryAccept(candidate, currentCost, nets, seedWidth, seedHeight,
					preserveCrystalOwnerCohesion, supportOwners, seedSupportLocalityOccurrences);
				if (cost.HasValue) return (candidate, cost.Value);
			}
		}

		return null;
	}
	#endregion
	#endregion private
}
