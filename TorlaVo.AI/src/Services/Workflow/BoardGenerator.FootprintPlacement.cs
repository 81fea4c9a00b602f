/*
 * Places footprints on a generated board in two stages. The template stage puts locked Arduino Uno
 * R3 headers and mounting holes at predefined spots. The user stage places parts in this order:
 * exact placements, then preset slots, then either a synthesized spread or a per-block cursor
 * search. Relocation passes for decoupling caps, connector pull resistors and Attract hints run
 * after that. The stages share two lists of occupied boxes (front and back), declared
 * courtyard/copper boxes, and the fixedPlaced set, so each earlier stage constrains the free-slot
 * searches of the later ones.
 */
using TorlaVo.AI.Ir;
using TorlaVo.Core.Geometry;
using TorlaVo.AI.Ir.Intent.Board;
using TorlaVo.AI.Ir.Layout;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layout;
using TorlaVo.Core.Editing;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    /// <summary>
    /// Returns how many template footprints were loaded and placed. Headers get pad nets only when
    /// the design has a part with the same RefDes in the "ARDUINO" block instance.
    /// </summary>
    private static async Task<int> PlaceTemplateFootprintsAsync(Board board, BoardDesign design, LibraryService library,
        IReadOnlyDictionary<string, int> netCodes, List<string> warnings)
    {
        int placed = 0;
        // ToDictionary throws if two ARDUINO parts share a RefDes, so a design with duplicate
        // header references fails here.
        var headerParts = design.Parts.Where(p => p.BlockInstance == "ARDUINO").ToDictionary(p => p.RefDes, StringComparer.Ordinal);
        foreach (var header in BoardTemplateService.GetArduinoUnoR3Headers())
        {
            var fp = await LoadAndPlaceAsync(board, library, header.FootprintLibId, header.RefDes, header.Value,
                header.Pin1, header.OrientationDegrees, locked: true, warnings).ConfigureAwait(false);
            // A footprint that could not be loaded is skipped and is not counted.
            if (fp is null) continue;
            placed++;
            if (headerParts.TryGetValue(header.RefDes, out var part))
                await AssignPadNetsAsync(fp, part, library, netCodes, warnings).ConfigureAwait(false);
        }
        foreach (var mount in BoardTemplateService.GetArduinoUnoR3MountingHoles())
        {
            var fp = await LoadAndPlaceAsync(board, library, mount.FootprintLibId, mount.RefDes, mount.Value,
                mount.Pin1, mount.OrientationDegrees, locked: true, warnings).ConfigureAwait(false);
            if (fp is null) continue;
            // Mounting holes are flagged board-only and never receive pad nets.
            fp.IsBoardOnly = true;
            placed++;
        }
        return placed;
    }

    /// <summary>
    /// Returns the number of footprints placed and the sum of pads netted by AssignPadNetsAsync
    /// across every placement path.
    /// </summary>
    private static async Task<(int placed, int padsNetted)> PlaceUserFootprintsAsync(
        Board board, BoardDesign design, LibraryService library, IReadOnlyDictionary<string, int> netCodes,
        List<string> warnings, BoardLayout layout,
        IReadOnlyDictionary<string, TorlaVo.Core.Model.Layout.FixedPlacement>? fixedPlacements = null,
        List<MatingFlushCandidate>? matingCandidates = null)
    {
        int placed = 0, padsNetted = 0;
        // Blocks (instances), each kept whole, ordered by anchor row, then anchor column.
        var blocks = design.Parts.Where(IsUserPart).GroupBy(p => p.BlockInstance, StringComparer.Ordinal)
            .OrderBy(g => BlockAnchor(g.Key).Item2).ThenBy(g => BlockAnchor(g.Key).Item1).ToList();
        // Front obstacles start from the footprints already on the board, such as the template,
        // plus front-layer zones. Back obstacles start from back-layer zones only.
        var occupied = BuildFootprintKeepouts(board);
        AppendPlacementKeepouts(occupied, board.Zones, FrontPlacementLayers);
        var occupiedBack = new List<(long, long, long, long)>();
        AppendPlacementKeepouts(occupiedBack, board.Zones, BackPlacementLayers);
        var declaredFront = new List<DeclaredPlacementBoxes>();
        var declaredBack = new List<DeclaredPlacementBoxes>();
        // Collects parts already placed by an exact placement or a preset slot, so the block pass
        // does not place them a second time.
        var fixedPlaced = new HashSet<DesignPart>();
        // For synthesized designs, exact placements are not realized here; they are handed to
        // PlaceSynthesizedSpreadAsync instead.
        if (!IsSynthesizedDesign(design) && fixedPlacements is { Count: > 0 })
        {
            // Ordinal key order makes the result deterministic, because each placed box affects
            // the collision checks of the later ones.
            foreach (var pair in fixedPlacements.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                var (reference, fixedAt) = pair;
                // Single throws when the reference matches no user part or more than one.
                var part = design.Parts.Single(p => IsUserPart(p) &&
                    p.RefDes.Equals(reference, StringComparison.Ordinal));
                var fp = await LoadFootprintAsync(library, part.FootprintLibId, part.RefDes, part.Value, warnings)
                    .ConfigureAwait(false);
                if (fp is null) throw new InvalidOperationException(
                    $"Exact placement for '{reference}' cannot be realized because its footprint " +
                    $"'{part.FootprintLibId}' could not be loaded.");
                // LocalExtent gives the rotated extent's offset from the origin. For example, minX
                // = -2_000_000 with Position.X = 10_000_000 puts the box's left edge at 8_000_000.
                var (minX, minY, w, h) = LocalExtent(fp, fixedAt.RotationDegrees);
                var x = fixedAt.Position.X + minX;
                var y = fixedAt.Position.Y + minY;
                var occupiedForSide = fixedAt.Side == BoardSide.Back ? occupiedBack : occupied;
                var declaredForSide = fixedAt.Side == BoardSide.Back ? declaredBack : declaredFront;
                var courtyardBox = (x, y, x + w, y + h);
                var entireCopperBox = PadCopperBox(fp, fixedAt.RotationDegrees, fixedAt.Position);
                // Exact placements are checked with no margin, unlike the UserMarginNm used by the
                // preset-slot and block searches.
                if (BoxCollides(x, y, w, h, occupiedForSide))
                {
                    // A collision is tolerated only when this returns a conflict, and is then
                    // reported as a warning. A null result means a real collision, and the method
                    // throws.
                    var conflict = DeclaredCourtyardOnlyOverlap(courtyardBox, entireCopperBox,
                        occupiedForSide, declaredForSide);
                    if (conflict is null) throw new InvalidOperationException(
                        $"Exact placement for '{reference}' at ({fixedAt.Position.X}, {fixedAt.Position.Y}) " +
                        $"collides with occupied {fixedAt.Side} geometry.");
                    warnings.Add(DeclaredCourtyardOverlapWarning(reference, conflict, fixedAt.Side));
                }
                // The layer-to-side transform owns the flip required on the back side.
                // Apply it right after placement, before the pad nets are assigned.
                PlaceFootprint(board, fp, (fixedAt.Position.X, fixedAt.Position.Y),
                    fixedAt.Side == BoardSide.Back ? -fixedAt.RotationDegrees : fixedAt.RotationDegrees,
                    locked: true);
                FootprintPlacement.FlipToSide(fp, fixedAt.Side);
                occupiedForSide.Add(courtyardBox);
                declaredForSide.Add(new DeclaredPlacementBoxes(reference, courtyardBox, entireCopperBox));
                // Zones carried by the footprint become keepouts on both sides, whatever side the
                // footprint was placed on.
                AppendPlacementKeepouts(occupied, fp.Zones, FrontPlacementLayers);
                AppendPlacementKeepouts(occupiedBack, fp.Zones, BackPlacementLayers);
                placed++;
                padsNetted += await AssignPadNetsAsync(fp, part, library, netCodes, warnings).ConfigureAwait(false);
                fixedPlaced.Add(part);
            }
        }
        // Preset slots: a user part matched by block instance and value goes to its
        // committed slot in the user area, unless an exact placement already covers it.
        // An occupied slot falls back to the free-slot search.
        foreach (var slot in s_fixedPlacements)
        {
            // Only the first user part matching the slot's block instance and value is taken, so
            // each preset slot holds at most one part.
            var part = design.Parts.FirstOrDefault(p => IsUserPart(p) &&
                p.BlockInstance.Equals(slot.BlockInstance, StringComparison.Ordinal) &&
                p.Value.Equals(slot.Value, StringComparison.Ordinal));
            if (part is null) continue;
            // An exact placement wins over a preset slot for the same RefDes.
            if (fixedPlacements?.ContainsKey(part.RefDes) == true) continue;
            var fp = await LoadFootprintAsync(library, part.FootprintLibId, part.RefDes, part.Value, warnings).ConfigureAwait(false);
            if (fp is null) continue;
            var (minX, minY, w, h) = LocalExtent(fp, slot.OrientationDegrees);
            // Slot coordinates are offsets from the layout's minimum corner.
            long x = layout.MinX + slot.SlotX, y = layout.MinY + slot.SlotY;
            // Preset slots are checked only against front obstacles. The occupied check and the
            // fallback search both use UserMarginNm.
            if (BoxCollides(x, y, w, h, occupied, UserMarginNm))
            {
                warnings.Add($"{part.RefDes}: fixed placement slot is occupied; falling back to slot search.");
                (x, y) = FindFreeSlot(x, y, w, h, occupied, layout, UserMarginNm);
            }
            // Subtracting the extent minimum puts the footprint origin where its box corner lands
            // on the slot. For example, a slot at x = 5_000_000 with minX = -1_000_000 gives an
            // origin at 6_000_000.
            PlaceFootprint(board, fp, (x - minX, y - minY), slot.OrientationDegrees, locked: false);
            occupied.Add((x, y, x + w, y + h));
            placed++;
            padsNetted += await AssignPadNetsAsync(fp, part, library, netCodes, warnings).ConfigureAwait(false);
            fixedPlaced.Add(part);
        }
        // Synthesized designs replace the per-block cursor walk with the spread placer, which
        // receives all the shared occupancy state.
        if (IsSynthesizedDesign(design))
        {
            var (synthPlaced, synthPads) = await PlaceSynthesizedSpreadAsync(
                board, design, library, netCodes, warnings, layout, occupied, occupiedBack,
                declaredFront, declaredBack, fixedPlaced, matingCandidates, fixedPlacements)
                .ConfigureAwait(false);
            placed += synthPlaced;
            padsNetted += synthPads;
        }
        else foreach (var block in blocks)
        {
            // Each block's cursor starts at its anchor, offset by the layout's minimum corner.
            var (blockX, blockY) = BlockAnchor(block.Key);
            var cursorX = layout.MinX + blockX;
            var cursorY = layout.MinY + blockY;
            foreach (var part in block.Where(p => !fixedPlaced.Contains(p)))
            {
                var fp = await LoadFootprintAsync(library, part.FootprintLibId, part.RefDes, part.Value, warnings).ConfigureAwait(false);
                if (fp is null) continue;
                var orientation = ChooseUserOrientation(fp);
                var (minX, minY, w, h) = LocalExtent(fp, orientation);
                // A placement bias offsets the cursor BEFORE the keepout search, so FindFreeSlot
                // starts from the biased seed. FindFreeSlot stays the last authority —
                // the bias is a seed, not a placement.
                var (biasedX, biasedY) = ApplyPlacementBias(design, part.RefDes, cursorX, cursorY);
                var (slotX, slotY) = FindFreeSlot(biasedX, biasedY, w, h, occupied, layout, UserMarginNm);
                // Converts the chosen box corner back into a footprint origin, as in the
                // preset-slot path.
                long modelX = slotX - minX, modelY = slotY - minY;
                PlaceFootprint(board, fp, (modelX, modelY), orientation, locked: false);
                occupied.Add((slotX, slotY, slotX + w, slotY + h));
                placed++;
                padsNetted += await AssignPadNetsAsync(fp, part, library, netCodes, warnings).ConfigureAwait(false);
                cursorX = slotX + w + UserMarginNm;   // next part of this block right beside it
                cursorY = slotY;
            }
        }
        // Parts with a placement bias or an exact placement are passed on as biased.
        // Synthesized designs attract decoupling caps within 1 mm, toward their resolved
        // owners, and also relocate connector pull resistors; other designs use 5 mm.
        var biased = new HashSet<string>(design.PlacementBiases.Keys, StringComparer.OrdinalIgnoreCase);
        // Exactly placed references also count as biased and are passed to the relocation passes.
        if (fixedPlacements is not null) biased.UnionWith(fixedPlacements.Keys);
        bool synthesized = IsSynthesizedDesign(design);
        long bypassAttractMaxNm = synthesized ? 1_000_000L : 5_000_000L;
        // Cap ownership is resolved only for synthesized designs; other designs pass null.
        DecouplingOwnershipResolution? ownership = synthesized
            ? DecouplingCapOwnership.Resolve(design.Parts) : null;
        RelocateDecouplingCaps(board, layout, biased, maxDistanceNm: bypassAttractMaxNm, capOwnership: ownership);
        if (synthesized)
        {
            RelocateConnectorPullResistors(board, layout, biased);
        }
        // Attract repair runs last, so it sees the positions left by the relocation passes.
        ApplyAttractHintRepair(board, layout, design);
        return (placed, padsNetted);
    }

    /// <summary>
    /// Bounded repair for explicit Attract hints: for each hint, the largest unlocked
    /// footprint of the block with the smaller total courtyard area is pulled toward the
    /// largest footprint of the other block, into the nearest free slot found with the
    /// attract repair margin. A move is kept only when it ends closer to that target.
    /// </summary>
    private static void ApplyAttractHintRepair(Board board, BoardLayout layout, BoardDesign design)
    {
        // Holds block-to-parts and reference-to-footprint lookups for the hints below.
        var index = new AttractRepairIndex();
        var (intent, orderedBlocks) = ResolveAmbientBoardIntent(design);
        // Returns with nothing moved when no board intent resolves or it has no Attract hints.
        if (intent is null) return;
        var hints = intent.SeparationHints
            .Where(h => h.Kind == BlockSeparationKind.Attract).ToList();
        if (hints.Count == 0) return;
        index.byInstance = orderedBlocks.ToDictionary(b => b.Name, b => b.Parts, StringComparer.Ordinal);
        // When several footprints share a reference, only the first one in board order is indexed.
        index.byRef = board.Footprints.GroupBy(f => f.Reference, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        foreach (var hint in hints)
        {
            var firstMembers = index.Members(hint.BlockIdA);
            var secondMembers = index.Members(hint.BlockIdB);
            // A hint naming a block with no members on the board is skipped.
            if (firstMembers.Count == 0 || secondMembers.Count == 0) continue;
            var firstArea = firstMembers.Sum(CourtyardArea);
            var secondArea = secondMembers.Sum(CourtyardArea);
            // For example, areas 50 and 80 make compareFirst true: the first block supplies the
            // mover and the second supplies the target. Equal areas fall back to ordinal block-id
            // order.
            var compareFirst = firstArea < secondArea ||
                (firstArea == secondArea && string.CompareOrdinal(hint.BlockIdA, hint.BlockIdB) < 0);
            var (radiusSource, moverMembers) = compareFirst
                ? (secondMembers, firstMembers)
                : (firstMembers, secondMembers);
            // Largest member is the deterministic radius proxy: the footprint-only test
            // board has no block bounding boxes, and this rule compares declared block
            // pairs, not arbitrary members of either group.
            var target = radiusSource.OrderByDescending(CourtyardArea).ThenBy(f => f.Reference, StringComparer.Ordinal).First();
            // Locked footprints, such as template and exact placements, never move. The target
            // itself is excluded, and when nothing is left to move, the hint has no effect.
            var mover = moverMembers.Where(f => !f.IsLocked && !ReferenceEquals(f, target))
                .OrderByDescending(CourtyardArea).ThenBy(f => f.Reference, StringComparer.Ordinal).FirstOrDefault();
            if (mover is not null) PullFootprintToward(board, layout, mover, target.Position);
        }
    }

    private static long CourtyardArea(Footprint fp)
    {
        // The area comes from the extent at the footprint's current orientation.
        var (_, _, width, height) = LocalExtent(fp, fp.Orientation.Degrees);
        return width * height;
    }

    private static void PullFootprintToward(Board board, BoardLayout layout, Footprint mover, Vector2L centroid)
    {
        // Obstacles leave out the mover so that its own courtyard does not block its new slot.
        // Only front-layer zones are added.
        var obstacles = BuildFootprintKeepouts(
            board.Footprints.Where(f => !ReferenceEquals(f, mover)).ToList());
        AppendPlacementKeepouts(obstacles, board.Zones, FrontPlacementLayers);
        var (minX, minY, width, height) = LocalExtent(mover, mover.Orientation.Degrees);
        // The search is seeded with the mover's box centred on the target position. It uses
        // AttractRepairMarginNm and can return null.
        var nearest = FindNearestFreeSlot(
            centroid.X - width / 2L, centroid.Y - height / 2L, width, height,
            obstacles, layout, AttractRepairMarginNm);
        if (nearest is null) return;
        var proposed = new Vector2L(nearest.Value.X - minX, nearest.Value.Y - minY);
        // The move is kept only when it is strictly closer to the target; equal distance keeps the
        // old position.
        if (proposed.DistanceTo(centroid) >= mover.Position.DistanceTo(centroid)) return;
        var before = mover.Position;
        mover.Position = proposed;
        // The previous position is passed so that child geometry moves by the same offset as the
        // footprint.
        FootprintPlacement.SyncChildGeometry(mover, before, mover.Orientation);
    }

    private static (long x, long y) ApplyPlacementBias(BoardDesign design, string refDes, long x, long y)
    {
        // Biases are looked up by RefDes; without a bias, the position is returned unchanged.
        if (!design.PlacementBiases.TryGetValue(refDes, out var bias)) return (x, y);
        return (x + bias.X, y + bias.Y);
    }

    /// <summary>A <see cref="BoardDesign"/> whose user blocks carry no hand-authored
    /// anchors, or whose blocks all sit on the default anchor. Such a design is
    /// synthesised and <b>spread</b> by <see cref="PlaceUserFootprintsAsync"/>.
    /// A design without user parts is never synthesised.</summary>
    internal static bool IsSynthesizedDesign(BoardDesign design)
    {
        ArgumentNullException.ThrowIfNull(design);
        var instances = design.Parts.Where(IsUserPart).Select(p => p.BlockInstance).Distinct(StringComparer.Ordinal).ToList();
        // Designs without user parts are never synthesized.
        if (instances.Count == 0) return false;
        if (!design.UsesHandAuthoredBoardAnchors) return true;
        // The default anchor is the one at x 9_000_000 and y UserAreaTopNm. A single block
        // anchored anywhere else keeps the design hand-placed.
        return instances.All(b => { var (anchorX, anchorY) = BlockAnchor(b); return anchorX == 9_000_000 && anchorY == UserAreaTopNm; });
    }

}
