/*
 * Puts library footprints onto a board and finishes the copper details around them. It wires pads
 * to nets through their symbol pins, places up to three locked corner fiducials, and gives solid
 * zone connections to footprints whose thermal pads the zone fill leaves starved. It also shaves
 * SMD lands clear of their own footprint's NPTH holes on allowlisted parts and adds ground and
 * power zones. Fiducial placement treats every footprint already placed, and the front placement
 * zones, as keepouts, so it has to run after the other parts are placed.
 */
using TorlaVo.AI.Ir;
using TorlaVo.AI.Ir.Synthesis.Stackup;
using TorlaVo.Core.Drc.Rules;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Schematic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using Layer = TorlaVo.Core.Model.Layers.LayerId;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    /// <summary>
    /// Every footprint goes on the front side. Zone adoption and child-geometry sync run after
    /// position, orientation and side are set, so they see the final placement. The footprint is
    /// then added to both the footprint list and the file-ordered item list.
    /// </summary>
    private static void PlaceFootprint(Board board, Footprint fp, (long X, long Y) position, double orientationDegrees, bool locked)
    {
        fp.Position = new Vector2L(position.X, position.Y);
        fp.Orientation = new Angle(orientationDegrees);
        fp.Side = BoardSide.Front;
        fp.IsPlaced = true;
        fp.IsLocked = locked;
        FootprintPlacement.AdoptLibraryZonesForBoard(fp);
        FootprintPlacement.SyncChildGeometry(fp);
        board.Footprints.Add(fp);
        board.FileOrderedItems.Add(fp);
    }

    private static async Task<Footprint?> LoadAndPlaceAsync(
        Board board,
        Core.Library.LibraryService library,
        string footprintLibId,
        string refDes,
        string value,
        (long X, long Y) position,
        double orientationDegrees,
        bool locked,
        List<string> warnings)
    {
        // A null result means the library load failed, and the board is left unchanged. Any
        // warnings were already recorded by the loader.
        var fp = await LoadFootprintAsync(library, footprintLibId, refDes, value, warnings).ConfigureAwait(false);
        if (fp is null)
        {
            return null;
        }

        PlaceFootprint(board, fp, position, orientationDegrees, locked);
        return fp;
    }

    private static void SyncFootprintText(Footprint fp, Core.Model.FpTextKind kind, string value)
    {
        // Only the first property text of the given kind is updated. A footprint with no such text
        // is left as it is.
        var text = fp.PropertyTexts.FirstOrDefault(t => t.FpTextKind == kind);
        if (text is not null)
        {
            text.Value = value;
        }
    }

    /// <summary>
    /// Returns how many pads received a net code. Pads with no number keep whatever net they
    /// already had. Numbered pads missing from the pin map are reset to net 0. A mapped net with no
    /// entry in netCodes adds a warning, and that pad is not counted.
    /// </summary>
    private static async Task<int> AssignPadNetsAsync(
        Footprint fp,
        DesignPart part,
        Core.Library.LibraryService library,
        IReadOnlyDictionary<string, int> netCodes,
        List<string> warnings)
    {
        var padNets = await ResolvePadNetsAsync(part, library, warnings).ConfigureAwait(false);
        var assigned = 0;
        foreach (var pad in fp.Pads)
        {
            if (string.IsNullOrEmpty(pad.Number))
            {
                continue;
            }
            if (!padNets.TryGetValue(pad.Number, out var net))
            {
                pad.NetCode = 0;
                continue;
            }
            if (!netCodes.TryGetValue(net, out var code))
            {
                warnings.Add($"{part.RefDes}: net '{net}' has no net code; pad {pad.Number} left unconnected.");
                continue;
            }
            pad.NetCode = code;
            assigned++;
        }
        return assigned;
    }

    /// <summary>
    /// Maps pad numbers to net names, using ordinal comparison. Each pin key is first resolved
    /// through the symbol's pins. Numeric keys that do not resolve are then taken as pad numbers
    /// directly, and any other unresolved key only adds a warning. When two keys reach the same
    /// pad, the later one wins.
    /// </summary>
    private static async Task<Dictionary<string, string>> ResolvePadNetsAsync(
        DesignPart part, Core.Library.LibraryService library, List<string> warnings)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        var (nick, symName) = SplitLibId(part.SymbolLibId);
        // With an empty library nickname no symbol is loaded, so only all-digit pin keys can map
        // to pads.
        var pins = nick.Length == 0 ? [] : await LoadSymbolPinsAsync(library, nick, symName, warnings).ConfigureAwait(false);
        foreach (var (key, net) in part.PinNets)
        {
            var number = ResolvePinNumber(pins, key);
            if (number is null)
            {
                if (IsBarePadNumber(key))
                {
                    map[key] = net;
                }
                else
                {
                    warnings.Add($"{part.RefDes} ({part.SymbolLibId}): pin key '{key}' (net {net}) did not resolve to a pad.");
                }
                continue;
            }
            map[number] = net;
        }
        return map;
    }

    internal static async Task<List<LibSymbolPin>> LoadSymbolPinsAsync(
        Core.Library.LibraryService library, string nick, string symName, List<string> warnings)
    {
        LibSymbol? sym = await SchematicCompiler.LoadFlattenedSymbolAsync(library, nick, symName, warnings)
            .ConfigureAwait(false);
        // Pins from every sub-symbol are merged into one flat list. A symbol that fails to load
        // gives an empty list rather than null.
        return sym is null
            ? []
            : sym.SubSymbols.SelectMany(ss => ss.Pins).ToList();
    }

    /// <summary>
    /// Name matching comes first, but only when that pin carries a number. Otherwise the key is
    /// matched against pin numbers. For example, key "VCC" returns the number of the pin named VCC,
    /// while key "3" falls through to a pin numbered "3". Null means neither match was found.
    /// </summary>
    private static string? ResolvePinNumber(List<LibSymbolPin> pins, string key)
    {
        var byName = pins.FirstOrDefault(p => p.Name.Equals(key, StringComparison.Ordinal));
        if (byName is not null && !string.IsNullOrEmpty(byName.Number))
        {
            return byName.Number;
        }
        return pins.FirstOrDefault(p => p.Number.Equals(key, StringComparison.Ordinal))?.Number;
    }

    /// <summary>
    /// For example, "12" is true, while "A1" and "" are false.
    /// </summary>
    private static bool IsBarePadNumber(string key) => key.Length > 0 && key.All(char.IsDigit);

    private static async Task AddFiducials(Board board, Core.Library.LibraryService library, List<string> warnings, BoardLayout layout)
    {
        const long firstRingInsetNm = FiducialCornerInsetNm;
        const long escapeBiasRingNm = SeparationBiasNm;
        const long stitchRedundancyRingNm = StitchRedundancyRadiusNm;
        const long generalShiftRingNm = 2_000_000;

        // This template load only measures the footprint's extent. Each placed fiducial is fetched
        // again below as its own instance.
        var template = await library.GetFootprintAsync(FiducialNickname, FiducialFootprintName).ConfigureAwait(false);
        if (template is null)
        {
            warnings.Add($"Fiducial footprint 'Fiducial:Fiducial_1mm_Mask2mm' could not be loaded; no fiducials placed.");
            return;
        }

        var extent = LocalExtent(template, 0);

        var points = layout.Points;
        // The board's bounding box comes from the outline points. An empty point list makes Min
        // throw, so the layout must have at least one point.
        long minX = points.Min(p => p.Item1);
        long minY = points.Min(p => p.Item2);
        long maxX = points.Max(p => p.Item1);
        long maxY = points.Max(p => p.Item2);

        var corners = new[] { (minX, minY), (minX, maxY), (maxX, minY), (maxX, maxY) };
        var quadrants = new[]
        {
            (left: true, top: true),
            (left: false, top: true),
            (left: true, top: false),
            (left: false, top: false),
        };
        var midX = (minX + maxX) / 2;
        var midY = (minY + maxY) / 2;
        // The ring insets are tried in this order when the candidate points near each corner are
        // generated.
        long[] rings =
        [
            firstRingInsetNm, escapeBiasRingNm, stitchRedundancyRingNm, generalShiftRingNm,
        ];

        var keepouts = BuildFootprintKeepouts(board);
        AppendPlacementKeepouts(keepouts, board.Zones, FrontPlacementLayers);

        var placed = 0;
        foreach (var quadrant in quadrants)
        {
            // At most three fiducials are placed. The fourth quadrant is only reached when an
            // earlier one finds no spot.
            if (placed >= 3)
            {
                break;
            }
            (long X, long Y)? candidate = null;
            var boxX = 0L;
            var boxY = 0L;
            foreach (var (x, y) in FiducialFallback.CandidatesInOrder(corners, quadrant, (midX, midY), rings))
            {
                // Candidates are footprint origins, so the template's local extent is added to get
                // the box that is tested against the outline and keepouts.
                var bx = x + extent.MinX;
                var by = y + extent.MinY;
                if (!layout.ContainsPlacementBox(bx, by, extent.Width, extent.Height)
                    || BoxCollides(bx, by, extent.Width, extent.Height, keepouts, UserMarginNm))
                {
                    continue;
                }
                candidate = (x, y);
                boxX = bx;
                boxY = by;
                break;
            }
            if (candidate is null)
            {
                continue;
            }

            var fp = await library.GetFootprintForPlacementAsync(FiducialNickname, FiducialFootprintName).ConfigureAwait(false);
            if (fp is null)
            {
                // If the per-placement load fails, no further fiducials are attempted, and the
                // shortfall warning below reports the count.
                break;
            }

            placed++;
            fp.LibraryId = "Fiducial:Fiducial_1mm_Mask2mm";
            // References follow the order of placement, so a skipped quadrant leaves no gap in
            // FID1, FID2 and FID3.
            fp.Reference = $"FID{placed}";
            fp.Value = FiducialNickname;
            fp.IsBoardOnly = true;
            SyncFootprintText(fp, Core.Model.FpTextKind.Value, fp.Value);
            // With a mechanical intent the reference is prepared for fabrication output. Without
            // one it is only hidden from the silkscreen.
            if (layout.MechanicalIntent is not null)
            {
                PrepareFiducialFabricationReference(fp);
            }
            else
            {
                HideReferenceFromSilk(fp);
            }
            HideValueText(fp);
            PlaceFootprint(board, fp, candidate.Value, 0, locked: true);
            // The new fiducial's box becomes a keepout, so the next quadrant's search cannot
            // overlap it.
            keepouts.Add((boxX, boxY, boxX + extent.Width, boxY + extent.Height));
        }

        if (placed < 3)
        {
            warnings.Add($"Only {placed} of {3} corner fiducials fit on the board outline.");
        }
    }

    /// <summary>
    /// Runs up to four rounds of check, convert and refill. Each round sets a solid zone connection
    /// on every footprint flagged by the stranded-thermal rule, then refills all zones, because the
    /// change alters the fill and can uncover or clear other cases. A converted footprint no longer
    /// has a null connection, so it cannot be picked again, and the returned references are unique
    /// and sorted ordinally.
    /// </summary>
    internal static IReadOnlyList<string> ApplySolidGroundConnectionForUnspokeablePads(Board board)
    {
        ArgumentNullException.ThrowIfNull(board);
        var converted = new List<string>();
        for (var pass = 0; pass < 4; pass++)
        {
            var candidates = FootprintsWithStarvedThermalPad(board);
            if (candidates.Count == 0)
            {
                break;
            }
            foreach (var footprint in candidates)
            {
                footprint.ZoneConnection = Core.Model.Padstack.ZoneConnection.Solid;
                converted.Add(footprint.Reference);
            }
            ZoneFiller.FillAllZones(board);
        }
        converted.Sort(StringComparer.Ordinal);
        return converted;
    }

    private static List<Footprint> FootprintsWithStarvedThermalPad(Board board)
    {
        var violations = new StrandedThermalRule().Check(board, new());
        if (violations.Count == 0)
        {
            return [];
        }
        // The first item of each violation is taken as the offending pad. Violations with no
        // items, or whose first item is not a pad, are ignored.
        var starvedPads = new HashSet<Pad>(violations
            .Where(v => v.Items.Count > 0)
            .Select(v => v.Items[0])
            .OfType<Pad>());
        return board.Footprints
            .Where(fp => fp.ZoneConnection is null
                && fp.Pads.Exists(starvedPads.Contains))
            .ToList();
    }

    internal static void TrimSmdPadsClearOfFootprintNpthHoles(Board board, IList<string>? provenance = null)
    {
        // When the board setup gives no positive minimum hole clearance, 250_000 nm (0.25 mm) is
        // used, and the trim margin is added on top.
        var npthClearance = board.Setup.MinHoleClearance > 0 ? board.Setup.MinHoleClearance : 250_000L;
        var clearance = npthClearance + NpthPadTrimMarginNm;
        foreach (var footprint in board.Footprints)
        {
            if (!IsNpthTrimAllowed(footprint))
            {
                continue;
            }
            var npths = footprint.Pads
                .Where(p => p.Attribute == Core.Model.Padstack.PadMountType.Npth
                    && p.Padstack.Drill.Size.X > 0)
                .ToList();
            if (npths.Count == 0)
            {
                continue;
            }
            foreach (var pad in footprint.Pads)
            {
                if (pad.Attribute != Core.Model.Padstack.PadMountType.Smd)
                {
                    continue;
                }
                // Pads whose layer is not a copper layer are measured on front copper.
                var copperLayer = pad.Layer.IsCopperLayer() ? pad.Layer : Layer.FCu;
                if (pad.Padstack.GetCopperProps(copperLayer) is { } props
                    && props.Shape.Size is { X: > 0, Y: > 0 } originalSize)
                {
                    foreach (var npth in npths)
                    {
                        TrimPadAwayFromNpth(footprint, pad, npth, clearance, originalSize);
                    }
                    if (props.Shape.Size != originalSize)
                    {
                        RecordNpthTrim(provenance, footprint, pad, originalSize, props.Shape.Size);
                    }
                }
            }
        }
    }

    private static bool IsNpthTrimAllowed(Footprint footprint)
    {
        // Matching is a case-insensitive substring test on the library id and value joined
        // together, so a fragment can match either one.
        var identity = footprint.LibraryId + " " + footprint.Value;
        return s_npthTrimAllowedFootprintFragments.Any(
            fragment => identity.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    private static void RecordNpthTrim(
        IList<string>? provenance,
        Footprint footprint,
        Pad pad,
        Vector2L original,
        Vector2L adapted)
    {
        // Sizes are converted from nm to mm with three decimals in invariant culture, so 1_200_000
        // prints as "1.200". The message is always logged, and it is added to provenance only when
        // a list was passed.
        var message = string.Create(
            CultureInfo.InvariantCulture,
            $"{NpthTrimProvenancePrefix} {footprint.Reference}.{pad.Number} ({footprint.Value}): " +
            $"land {original.X / 1e6:F3}x{original.Y / 1e6:F3} mm -> {adapted.X / 1e6:F3}x{adapted.Y / 1e6:F3} mm to clear its own " +
            $"footprint NPTH; manufacturer land adapted (allowlisted).");
        provenance?.Add(message);
        s_log.Information("{Message}", message);
    }

    private static void TrimPadAwayFromNpth(
        Footprint footprint,
        Pad pad,
        Pad npth,
        long clearance,
        Vector2L padOriginalSize)
    {
        var copperLayer = pad.Layer.IsCopperLayer() ? pad.Layer : Layer.FCu;
        if (pad.Padstack.GetCopperProps(copperLayer) is not { } props
            || props.Shape.Size is not { X: > 0, Y: > 0 })
        {
            return;
        }
        var drill = npth.Padstack.Drill.Size.X;
        // A drill with no Y size is round, so its X size serves as the width.
        var holeWidth = npth.Padstack.Drill.Size.Y > 0 ? npth.Padstack.Drill.Size.Y : drill;
        var holeWorld = npth.AbsolutePosition;
        var (slotStart, slotEnd, holeHalf) = BuildNpthSlot(
            drill,
            holeWidth,
            holeWorld,
            footprint.Orientation + npth.Orientation);
        // The distance is measured from the slot's centre segment, so half the hole width is added
        // to the required clearance.
        var clearClearance = clearance + holeHalf;
        // The land may shrink to 75% of its original size on each axis, but never below the
        // retained-land minimum. For example, an original X of 2_000_000 nm allows shaving down to
        // 1_500_000 nm when that exceeds the minimum.
        var minSizeX = Math.Max(padOriginalSize.X * 75L / 100L, NpthPadTrimMinRetainedLandNm);
        var minSizeY = Math.Max(padOriginalSize.Y * 75L / 100L, NpthPadTrimMinRetainedLandNm);
        // Each pass shaves one step and then measures the pad's effective box again. The loop ends
        // once the clearance is met or the next step would pass the floor, so it always
        // terminates.
        while (BoxToSlotDistance(
                   EffectiveGeometryService.GetEffectivePadBoundingBox(pad, footprint, copperLayer),
                   slotStart,
                   slotEnd) < clearClearance)
        {
            if (!TryShavePadTowardHole(footprint, pad, props, holeWorld, minSizeX, minSizeY))
            {
                break;
            }
        }
    }

    private static bool TryShavePadTowardHole(
        Footprint footprint, Pad pad, Core.Model.Padstack.CopperLayerProps props, Vector2L holeWorld,
        long minSizeX, long minSizeY)
    {
        var padWorld = pad.AbsolutePosition;
        // The hole offset is rotated into the pad's own frame, so X and Y here are the pad's width
        // and height axes.
        var local = Vector2L.Rotate(
            new Vector2L(holeWorld.X - padWorld.X, holeWorld.Y - padWorld.Y),
            -(footprint.Orientation + pad.Orientation));
        var current = props.Shape.Size;
        // The axis along which the hole lies farther away is trimmed. A tie goes to X.
        bool trimX = Math.Abs(local.X) >= Math.Abs(local.Y);
        if (trimX)
        {
            if (current.X - NpthPadTrimStepNm < minSizeX)
            {
                return false;
            }
            props.Shape.Size = new Vector2L(current.X - NpthPadTrimStepNm, current.Y);
        }
        else
        {
            if (current.Y - NpthPadTrimStepNm < minSizeY)
            {
                return false;
            }
            props.Shape.Size = new Vector2L(current.X, current.Y - NpthPadTrimStepNm);
        }
        var nudgeUnit = 5_000L;
        // After shrinking, the pad centre moves 5_000 nm away from the hole. The land therefore
        // loses copper mostly on the hole side instead of evenly on both sides.
        var nudgeLocal = trimX
            ? new Vector2L(local.X >= 0 ? -nudgeUnit : nudgeUnit, 0L)
            : new Vector2L(0L, local.Y >= 0 ? -nudgeUnit : nudgeUnit);
        // Rotating by the pad orientation alone turns the pad-frame nudge into the footprint
        // frame, where the relative position is stored.
        var nudge = Vector2L.Rotate(nudgeLocal, pad.Orientation);
        var currentLocal = FootprintPlacement.LocalPosition(pad, footprint);
        pad.SourceRelativePosition = new Vector2L(currentLocal.X + nudge.X, currentLocal.Y + nudge.Y);
        // The absolute position is rebuilt from the new relative position, so the next distance
        // check sees the moved pad.
        pad.AbsolutePosition = footprint.Position
            + Vector2L.Rotate(pad.SourceRelativePosition.Value, footprint.Orientation);
        return true;
    }

    // Centre segment of the drill in board coordinates. Non-round holes become
    // a slot along their long axis; round holes collapse to a point segment.
    private static (Vector2L Start, Vector2L End, long Half) BuildNpthSlot(
        long sizeX, long sizeY, Vector2L worldPos, Angle orientation)
    {
        Vector2L leftLocal;
        Vector2L rightLocal;
        long halfWidth;
        if (sizeX >= sizeY)
        {
            // For example, a 3_000_000 by 1_000_000 drill gives half = 1_000_000. Its endpoints
            // lie at ±1_000_000 on local X, and the half-width is 500_000.
            var half = (sizeX - sizeY) / 2L;
            leftLocal = new Vector2L(-half, 0);
            rightLocal = new Vector2L(half, 0);
            halfWidth = sizeY / 2L;
        }
        else
        {
            var half = (sizeY - sizeX) / 2L;
            leftLocal = new Vector2L(0, -half);
            rightLocal = new Vector2L(0, half);
            halfWidth = sizeX / 2L;
        }
        var leftWorld = Vector2L.Rotate(leftLocal, orientation);
        var rightWorld = Vector2L.Rotate(rightLocal, orientation);
        return (
            new Vector2L(worldPos.X + leftWorld.X, worldPos.Y + leftWorld.Y),
            new Vector2L(worldPos.X + rightWorld.X, worldPos.Y + rightWorld.Y),
            halfWidth);
    }

    /// <summary>
    /// Returns zero when either slot endpoint lies inside the box. Otherwise it takes the smallest
    /// distance from the slot to any of the four box edges. The square root is truncated toward
    /// zero.
    /// </summary>
    private static long BoxToSlotDistance(Box2L box, Vector2L slotStart, Vector2L slotEnd)
    {
        if (BoxContainsPoint(box, slotStart)
            || BoxContainsPoint(box, slotEnd))
        {
            return 0L;
        }
        var topLeft = box.Position;
        var topRight = new Vector2L(box.Right, box.Position.Y);
        var bottomRight = new Vector2L(box.Right, box.Bottom);
        var bottomLeft = new Vector2L(box.Position.X, box.Bottom);
        var squared = Math.Min(
            Math.Min(
                Math.Min(
                    SegmentGeometry.SquaredSegmentToSegmentDistance(topLeft, topRight, slotStart, slotEnd),
                    SegmentGeometry.SquaredSegmentToSegmentDistance(topRight, bottomRight, slotStart, slotEnd)),
                SegmentGeometry.SquaredSegmentToSegmentDistance(bottomRight, bottomLeft, slotStart, slotEnd)),
            SegmentGeometry.SquaredSegmentToSegmentDistance(bottomLeft, topLeft, slotStart, slotEnd));
        return (long)Math.Sqrt(squared);
    }

    private static bool BoxContainsPoint(in Box2L box, Vector2L p) =>
        p.X >= box.Position.X && p.X <= box.Right
        && p.Y >= box.Position.Y && p.Y <= box.Bottom;

    /// <summary>
    /// A resolved stackup contract takes over zone creation entirely. Without one, nothing is added
    /// when the board has no GND net.
    /// </summary>
    private static void AddGroundZones(Board board, Dictionary<string, int> netCodes, BoardLayout layout, BoardDesign design, ResolvedPhysicalStackupContract? physicalStackupContract)
    {
        if (physicalStackupContract is not null)
        {
            AddContractZones(board, netCodes, layout, design, physicalStackupContract);
            return;
        }

        if (!netCodes.TryGetValue(NetGnd, out var groundNet))
        {
            return;
        }

        // GND pads use thermal relief unless the design overrides the connection for GND.
        var zoneConnection = design.ZoneConnectionOverrides.TryGetValue(NetGnd, out var z)
            ? z
            : Core.Model.Padstack.ZoneConnection.ThermalRelief;

        var copperLayers = board.LayerOrder.Where(l => l.IsCopperLayer()).ToList();
        Core.Model.Layers.CopperStackup fallbackStackup;
        string fallbackLayerLabel;
        Core.Model.Layers.CopperStackup.TryCreate(copperLayers.Count, out fallbackStackup, out fallbackLayerLabel);
        var split = LayerSet.Empty;
        foreach (var layer in copperLayers)
        {
            // The ground zone covers every copper layer whose fallback role is not power.
            if (fallbackStackup.RoleOf(layer) != Core.Model.Layers.LayerRole.Power)
            {
                split = split.With(layer);
            }
        }
        // The zone is added to both the zone list and the file-ordered items. Power plane zones
        // are then built from the same fallback stackup.
        board.Zones.Add(BuildGroundZone(groundNet, split, layout, zoneConnection));
        board.FileOrderedItems.Add(board.Zones[^1]);

        AddPowerPlaneZones(board, netCodes, layout, design, fallbackStackup);
    }
}
