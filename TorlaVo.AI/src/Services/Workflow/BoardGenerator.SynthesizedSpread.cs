/*
 * Places a synthesized design's user parts that are not already in fixedPlaced, one at a time, and
 * records front and back occupancy boxes that later parts must avoid. PlaceSynthesizedSpreadAsync
 * loads footprints, picks the hub, regulators, connector edges and poses, then derives
 * orientations, extents, one shared margin and role anchors. It builds a placement order from
 * these. Each part then either goes to PlaceDeclared or is placed by a free-slot search, flipped
 * to the back if needed, and has its pads netted. Pad positions per net and per-block sums build
 * up during the loop, so a part's ideal centre depends on the parts placed before it.
 */
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Intent.Board;
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Library;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Padstack;
using LayoutFixedPlacement = TorlaVo.Core.Model.Layout.FixedPlacement;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    /// <summary>
    /// Spreads a synthesized design's user parts over the board. Exact placements go first, as
    /// declared; then side-mating connectors, then the rest. The hub, the connectors and the
    /// regulators start from role anchors (the floorplan's cells and edges when the ambient board
    /// intent expresses one); every other part starts from the centroid of the placed pads on its own
    /// signal nets (its rails as a fallback), pushed away from Repel blocks. Each part takes the
    /// nearest free slot at the margin the part count allows; a connector keeps its mating corridor
    /// clear when it can. A surface-mount part that finds no front slot overflows to the back.
    /// </summary>
    private static async Task<(int placed, int padsNetted)> PlaceSynthesizedSpreadAsync(
        Board board, BoardDesign design, LibraryService library, IReadOnlyDictionary<string, int> netCodes,
        List<string> warnings, BoardLayout layout,
        List<(long, long, long, long)> occupied, List<(long, long, long, long)> occupiedBack,
        List<DeclaredPlacementBoxes> declaredFront, List<DeclaredPlacementBoxes> declaredBack,
        HashSet<DesignPart> fixedPlaced, List<MatingFlushCandidate>? matingCandidates,
        IReadOnlyDictionary<string, LayoutFixedPlacement>? fixedPlacements)
    {
        int placed = 0, padsNetted = 0;
        // Parts placed by an earlier stage (fixedPlaced) and non-user parts are excluded, so
        // neither counts toward the returned totals.
        var parts = design.Parts.Where(part => IsUserPart(part) && !fixedPlaced.Contains(part)).ToList();
        var footprints = new Dictionary<string, Footprint>(StringComparer.Ordinal);
        foreach (var part in parts)
        {
            var fp = await LoadFootprintAsync(library, part.FootprintLibId, part.RefDes, part.Value, warnings).ConfigureAwait(false);
            // A part whose footprint fails to load is dropped by the filter below, unless it has
            // an exact placement, which cannot be honoured and so aborts the whole build.
            if (fp is not null) footprints[part.RefDes] = fp;
            else if (fixedPlacements?.ContainsKey(part.RefDes) == true)
                throw new InvalidOperationException(
                    $"Exact placement for '{part.RefDes}' cannot be realized because its footprint '{part.FootprintLibId}' could not be loaded.");
        }
        parts = parts.Where(part => footprints.ContainsKey(part.RefDes)).ToList();
        // With nothing left to place, both counts are zero and no intent or anchor work is done.
        if (parts.Count == 0) return (0, 0);

        var (intent, blocks) = ResolveAmbientBoardIntent(design);
        // The floorplanned flag switches both the anchor builder and the placement order below.
        bool floorplanned = ExpressesFloorplan(intent);
        // Connectors are sorted by reference ordinally, so edge assignment and poses come out the
        // same on every run.
        var connectors = parts.Where(IsConnectorPart).OrderBy(part => part.RefDes, StringComparer.Ordinal).ToList();
        // The hub is the part of a centrepiece block with the most pins, else the non-connector
        // part with the most pins.
        var hub = parts.Where(part => !connectors.Contains(part)).DefaultIfEmpty(parts[0])
            .OrderByDescending(part => design.CenterpieceBlockInstances.Contains(part.BlockInstance))
            .ThenByDescending(part => part.PinNets.Count)
            .ThenBy(part => part.RefDes, StringComparer.Ordinal).First();
        // When every part is a connector, the hub falls back to parts[0], which is then a
        // connector too.
        var regulators = IdentifyRegulators(parts, hub, connectors);
        // A null intent is replaced by the empty intent, so edge assignment always gets an object.
        var edgeByRef = AssignConnectorEdges(connectors, intent ?? ReconciledBoardIntent.Empty, floorplanned);

        var poseByRef = new Dictionary<string, ConnectorMatingPose>(StringComparer.Ordinal);
        foreach (var connector in connectors)
            if (ChooseConnectorMatingPose(connector, footprints[connector.RefDes], edgeByRef, fixedPlacements) is { } pose)
                poseByRef[connector.RefDes] = pose;
        // Side-mating connectors are the ones whose pose uses perimeter reference axes; the
        // non-floorplanned anchor builder receives this set.
        var sideMating = poseByRef.Where(pair => pair.Value.UsesPerimeterReferenceAxes)
            .Select(pair => pair.Key).ToHashSet(StringComparer.Ordinal);

        // A connector with a pose keeps that pose's orientation; every other part gets an
        // orientation chosen from its own footprint.
        var orientationByRef = parts.ToDictionary(part => part.RefDes,
            part => poseByRef.TryGetValue(part.RefDes, out var pose) ? pose.OrientationDegrees : ChooseUserOrientation(footprints[part.RefDes]),
            StringComparer.Ordinal);
        // Each extent is the courtyard box at the chosen orientation, with minX and minY as
        // offsets from the footprint origin; the slot corner is later converted back to an origin
        // with them.
        var extentByRef = parts.ToDictionary(part => part.RefDes,
            part => LocalExtent(footprints[part.RefDes], orientationByRef[part.RefDes]), StringComparer.Ordinal);
        // A single margin, derived from all the extents and the layout, is used by every slot
        // search below.
        long margin = DeriveUserMargin(extentByRef.Values.Select(extent => (extent.Width, extent.Height)).ToList(), layout);

        var anchors = floorplanned
            ? BuildIntentAwareRoleAnchors(layout, intent!, blocks!, connectors, hub, regulators,
                extentByRef.ToDictionary(pair => pair.Key, pair => (pair.Value.Width, pair.Value.Height), StringComparer.Ordinal), margin).Anchors
            : BuildSynthesizedRoleAnchors(layout, connectors, hub, regulators, sideMating);
        // A hub without an anchor pulls toward the centre of the layout bounds, for example MinX 0
        // and MaxX 50_000_000 give X 25_000_000.
        var hubAnchor = anchors.TryGetValue(hub.RefDes, out var hubAt) ? hubAt : ((layout.MinX + layout.MaxX) / 2, (layout.MinY + layout.MaxY) / 2);

        // Anchored parts first (largest first), then the rest by pin count, so every unanchored
        // part finds the pads it pulls toward already placed.
        List<DesignPart> order = floorplanned
            ? BuildRegionMajorOrder(parts, intent!, blocks!)
            : [.. parts.OrderBy(part => anchors.ContainsKey(part.RefDes) ? 0 : 1)
                .ThenByDescending(part => anchors.ContainsKey(part.RefDes) ? extentByRef[part.RefDes].Width * extentByRef[part.RefDes].Height : part.PinNets.Count)
                .ThenBy(part => part.RefDes, StringComparer.Ordinal)];
        var declared = fixedPlacements?.Keys ?? Enumerable.Empty<string>();
        // OrderDeclaredFirst is applied last, so declared parts come before side-mating
        // connectors, and both come before the rest.
        order = OrderDeclaredFirst(OrderSideMatingFirst(order, poseByRef, declared), declared);

        // A reference that appears in several blocks maps to the first block listed.
        var blockOfByRef = (blocks ?? [])
            .SelectMany(block => block.Parts.Select(part => (part.RefDes, block.Name)))
            .GroupBy(pair => pair.RefDes, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Name, StringComparer.Ordinal);
        // Running sums of placed origin positions per block; ApplySeparationBias reads them when
        // it pushes later parts away.
        var placedByBlock = new Dictionary<string, (long SumX, long SumY, int Count)>(StringComparer.Ordinal);
        // Maps each net code to the absolute positions of its pads placed so far;
        // SynthesizedIdealCenter pulls unanchored parts toward these.
        var placedPadsByNet = new Dictionary<int, List<Vector2L>>();
        // ReserveMatingCorridor adds to this list; when the caller passes null, the entries go
        // into a local list.
        var flushCandidates = matingCandidates ?? [];

        foreach (var part in order)
        {
            var fp = footprints[part.RefDes];
            // Declared parts skip the slot search entirely and are placed at their given position.
            if (fixedPlacements is not null && fixedPlacements.TryGetValue(part.RefDes, out var fixedAt))
            {
                PlaceDeclared(board, part.RefDes, fp, fixedAt, occupied, occupiedBack, declaredFront, declaredBack, warnings);
            }
            else
            {
                double orientation = orientationByRef[part.RefDes];
                var (minX, minY, w, h) = extentByRef[part.RefDes];
                var center = anchors.TryGetValue(part.RefDes, out var anchor)
                    ? anchor
                    : SynthesizedIdealCenter(part, netCodes, placedPadsByNet, hubAnchor.Item1, hubAnchor.Item2);
                // The separation bias only shifts unanchored parts, and only when an intent
                // exists.
                if (intent is not null && !anchors.ContainsKey(part.RefDes))
                    center = ApplySeparationBias(center, part, intent, blockOfByRef, placedByBlock);
                // The ideal corner is the centre minus half the size; a centre of (10_000_000,
                // 6_000_000) with w 4_000_000 and h 2_000_000 gives (8_000_000, 5_000_000).
                long idealX = center.Item1 - w / 2, idealY = center.Item2 - h / 2;

                poseByRef.TryGetValue(part.RefDes, out var pose);
                var reserve = pose is null ? SlotReservation.None : MatingReservation(pose, (minX, minY, w, h), margin);
                (long X, long Y)? slot = FindNearestFreeSlot(idealX, idealY, w, h, occupied!, layout, margin, reserve)
                    ?? TryFindFreeSlot(idealX, idealY, w, h, occupied!, layout, margin, reserve);
                // The corridor counts as honoured only if a slot was found while the reservation
                // was in force.
                bool corridorHonoured = slot is not null && !reserve.IsNone;
                // If the corridor cannot be kept clear, the search runs again without it, so the
                // connector is still placed.
                if (slot is null && !reserve.IsNone)
                    slot = FindNearestFreeSlot(idealX, idealY, w, h, occupied!, layout, margin)
                        ?? TryFindFreeSlot(idealX, idealY, w, h, occupied!, layout, margin);
                bool onBack = false;
                // The back side is tried only when every pad is SMD or connector-type; a footprint
                // with no pads also passes this test.
                if (slot is null && fp.Pads.TrueForAll(pad => pad.Attribute is PadMountType.Smd or PadMountType.Conn))
                {
                    slot = FindNearestFreeSlot(idealX, idealY, w, h, occupiedBack!, layout, margin)
                        ?? TryFindFreeSlot(idealX, idealY, w, h, occupiedBack!, layout, margin);
                    onBack = slot is not null;
                }
                // No slot on either side: the slot search reports the exhausted floor plan.
                var (x, y) = slot ?? FindFreeSlot(idealX, idealY, w, h, occupied!, layout, margin);

                // Subtracting the local minimum turns the slot corner into an origin; a slot at x
                // 8_000_000 with minX -1_500_000 puts the origin at 9_500_000.
                PlaceFootprint(board, fp, (x - minX, y - minY), orientation, locked: false);
                if (onBack)
                {
                    FootprintPlacement.FlipToSide(fp, BoardSide.Back);
                    // The flip mirrors the courtyard; move the origin so the box lands on the slot.
                    var (backMinX, backMinY, _, _) = LocalExtent(fp, fp.Orientation.Degrees);
                    MoveFootprint(fp, new Vector2L(x - backMinX, y - backMinY));
                }
                var sideOccupancy = onBack ? occupiedBack : occupied;
                // The courtyard box is recorded only on the side the part landed on.
                sideOccupancy.Add((x, y, x + w, y + h));
                // Keepout zones from the footprint are added to both side lists whichever side it
                // is on.
                AppendPlacementKeepouts(occupied!, fp.Zones, FrontPlacementLayers);
                AppendPlacementKeepouts(occupiedBack!, fp.Zones, BackPlacementLayers);
                if (pose is not null)
                    ReserveMatingCorridor(part, fp, pose, reserve, corridorHonoured, x, y, (minX, minY, w, h), onBack,
                        sideOccupancy!, layout, warnings, flushCandidates);
            }
            // Declared and searched parts are both counted here.
            placed++;
            padsNetted += await AssignPadNetsAsync(fp, part, library, netCodes, warnings).ConfigureAwait(false);
            // Pad positions are recorded after netting, so they are filed under the net codes just
            // assigned; unconnected pads (code 0) are skipped.
            foreach (var pad in fp.Pads.Where(pad => pad.NetCode > 0))
            {
                if (!placedPadsByNet.TryGetValue(pad.NetCode, out var positions))
                    placedPadsByNet[pad.NetCode] = positions = [];
                positions.Add(BoardQualityContext.AbsolutePadPosition(fp, pad));
            }
            if (blockOfByRef.TryGetValue(part.RefDes, out var block))
            {
                var sum = placedByBlock.GetValueOrDefault(block);
                // The block sums use the footprint origin, not the courtyard box centre.
                placedByBlock[block] = (sum.SumX + fp.Position.X, sum.SumY + fp.Position.Y, sum.Count + 1);
            }
        }
        return (placed, padsNetted);
    }

    /// <summary>
    /// Places a part exactly where its fixed placement says, locked. A collision is allowed only
    /// when the copper stays clear and the overlap is with other declared courtyards alone (then it
    /// is a warning); any other collision throws, so a declared position is never shifted.
    /// </summary>
    private static void PlaceDeclared(
        Board board, string reference, Footprint fp, LayoutFixedPlacement fixedAt,
        List<(long, long, long, long)> occupied, List<(long, long, long, long)> occupiedBack,
        List<DeclaredPlacementBoxes> declaredFront, List<DeclaredPlacementBoxes> declaredBack,
        List<string> warnings)
    {
        // The courtyard corner is the declared position plus the local minimum at the declared
        // rotation.
        var (minX, minY, w, h) = LocalExtent(fp, fixedAt.RotationDegrees);
        long x = fixedAt.Position.X + minX, y = fixedAt.Position.Y + minY;
        var occupiedForSide = fixedAt.Side == BoardSide.Back ? occupiedBack : occupied;
        var declaredForSide = fixedAt.Side == BoardSide.Back ? declaredBack : declaredFront;
        var courtyardBox = (x, y, x + w, y + h);
        var copperBox = PadCopperBox(fp, fixedAt.RotationDegrees, fixedAt.Position);
        // Collisions are checked only against the occupancy list for the declared side.
        if (BoxCollides(x, y, w, h, occupiedForSide!))
        {
            // A non-null conflict means the overlap is tolerated and only warned about; a null
            // result throws and stops the build.
            var conflict = DeclaredCourtyardOnlyOverlap(courtyardBox, copperBox, occupiedForSide!, declaredForSide)
                ?? throw new InvalidOperationException(
                    $"Exact placement for '{reference}' at ({fixedAt.Position.X}, {fixedAt.Position.Y}) collides with occupied {fixedAt.Side} geometry.");
            warnings.Add(DeclaredCourtyardOverlapWarning(reference, conflict, fixedAt.Side));
        }
        PlaceFootprint(board, fp, (fixedAt.Position.X, fixedAt.Position.Y),
            fixedAt.Side == BoardSide.Back ? -fixedAt.RotationDegrees : fixedAt.RotationDegrees, locked: true);
        FootprintPlacement.FlipToSide(fp, fixedAt.Side);
        occupiedForSide.Add(courtyardBox);
        // The declared lists keep both the courtyard and copper boxes, so later declared parts can
        // be checked against them for courtyard-only overlap.
        declaredForSide.Add(new DeclaredPlacementBoxes(reference, courtyardBox, copperBox));
        AppendPlacementKeepouts(occupied!, fp.Zones, FrontPlacementLayers);
        AppendPlacementKeepouts(occupiedBack!, fp.Zones, BackPlacementLayers);
    }
}
