/*
 * Stamps a board with mechanical-contract marker properties and origins, adds locked board-only
 * hole footprints and keepout rule areas, and later re-reads the board to compare it against the
 * same contract. ApplyBeforePlacement writes the properties and origins, then hands each hole to
 * AddHole and each keepout to AddKeepout, and throws on the first problem. Check does not throw:
 * it gathers every mismatch in properties, origins, the Edge.Cuts outline, holes and keepouts into
 * one list. Both paths derive sizes through DrillSize and CopperSize. Both find generated items by
 * the same reference, library prefix and zone name prefix, so writer and checker must change
 * together.
 */
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.AI.Ir.Synthesis.Mechanical;

/// <summary>
/// Converts a resolved contract to cohesive generated board-only footprints,
/// coordinate origins, and zones, and independently proves geometry and traceability
/// from the resulting KiCad document model rather than trusting the writer.
/// </summary>
internal static class MechanicalContractBoardService
{
    /// <summary>
    /// These property keys are written by ApplyBeforePlacement and read back by CheckProperty.
    /// Renaming a key or changing its value on only one side makes every check fail.
    /// </summary>
    internal const string SchemaProperty = "pcba.mechanical.schema";
    internal const string HashProperty = "pcba.mechanical.sha256";
    internal const string DatumProperty = "pcba.mechanical.datum";
    internal const string ProductModeProperty = "pcba.mechanical.product_mode";
    /// <summary>
    /// The prefix plus the hole id forms the footprint LibraryId. For example, id "M3" gives
    /// "TorlaVo:MechanicalHole_M3". CheckHoles also uses the bare prefix to flag generated
    /// footprints that the contract no longer lists.
    /// </summary>
    internal const string HoleLibraryPrefix = "TorlaVo:MechanicalHole_";
    internal const string KeepoutNamePrefix = "TorlaVo.Mechanical.";
    /// <summary>
    /// Coordinates are integer nanometres, matching the "nm" unit printed by Format.
    /// </summary>
    private const long CourtyardStrokeWidth = 50_000; // 0.05 mm
    /// <summary>
    /// Compared against the wrapped angle difference computed in RotationEquivalent.
    /// </summary>
    private const double AngleToleranceDegrees = 0.00000001;

    /// <summary>
    /// Precondition: every plated hole's net must appear in netCodes. A failure throws part-way
    /// through, so the properties, origins and holes added before the failing hole remain on the
    /// board.
    /// </summary>
    public static void ApplyBeforePlacement(
        Board board, ResolvedMechanicalContract contract,
        IReadOnlyDictionary<string, int> netCodes, IEnumerable<string> designReferences)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(contract);
        ArgumentNullException.ThrowIfNull(netCodes);
        ArgumentNullException.ThrowIfNull(designReferences);

        board.Properties[SchemaProperty] = "torlavo.mechanical-design/v1";
        board.Properties[HashProperty] = contract.ContentHash;
        board.Properties[DatumProperty] = contract.DatumId;
        board.Properties[ProductModeProperty] = MechanicalProductMode.SingleBoard.ToString();
        // A null origin clears any existing one, which is what CheckOrigin demands when the
        // contract disables that origin.
        board.Setup.AuxAxisOrigin = contract.UseDatumForFabricationOutputs ? contract.DatumOrigin : null;
        board.Setup.GridOrigin = contract.UseDatumForGrid ? contract.DatumOrigin : null;

        // The ordinal set makes "h1" and "H1" distinct. Board footprints are merged in so that
        // template footprints also count as taken. Because holes are added to the set as they go,
        // two contract holes sharing a reference also collide.
        var references = designReferences.ToHashSet(StringComparer.Ordinal);
        references.UnionWith(board.Footprints.Select(footprint => footprint.Reference));
        foreach (var hole in contract.Holes)
        {
            if (!references.Add(hole.Reference)) throw MechanicalFailure($"mechanical hole reference '{hole.Reference}' collides with a design or template footprint");
            AddHole(board, hole, netCodes);
        }
        // Keepout names are not checked for duplicates here; Check reports a repeated name through
        // its match count.
        foreach (var keepout in contract.Keepouts) AddKeepout(board, keepout);
    }

    /// <summary>
    /// An empty result means the board matches the contract. Messages appear in the order the
    /// checks run: properties, origins, outline, holes, keepouts.
    /// </summary>
    public static IReadOnlyList<string> Check(Board board, ResolvedMechanicalContract contract)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(contract);
        var errors = new List<string>();
        CheckProperty(board, SchemaProperty, "torlavo.mechanical-design/v1", errors);
        CheckProperty(board, HashProperty, contract.ContentHash, errors);
        CheckProperty(board, DatumProperty, contract.DatumId, errors);
        CheckProperty(board, ProductModeProperty, MechanicalProductMode.SingleBoard.ToString(), errors);
        CheckOrigin("auxiliary fabrication", board.Setup.AuxAxisOrigin, contract.UseDatumForFabricationOutputs, contract.DatumOrigin, errors);
        CheckOrigin("grid", board.Setup.GridOrigin, contract.UseDatumForGrid, contract.DatumOrigin, errors);
        CheckOutline(board, contract, errors);
        CheckHoles(board, contract, errors);
        CheckKeepouts(board, contract, errors);
        // A read-only copy is returned so later additions to the working list cannot leak to
        // callers.
        return Array.AsReadOnly(errors.ToArray());
    }

    private static void AddHole(Board board, ResolvedMechanicalHole hole, IReadOnlyDictionary<string, int> netCodes)
    {
        // Non-plated holes keep net code 0. Plated holes need both a NetName and an entry in
        // netCodes, otherwise creation is refused.
        var netCode = 0;
        if (hole.Plating == MechanicalHolePlating.Plated
            && (hole.NetName is null || !netCodes.TryGetValue(hole.NetName, out netCode)))
        {
            throw MechanicalFailure($"plated mechanical hole '{hole.Id}' names net '{hole.NetName}' which is absent from the design");
        }
        var drill = DrillSize(hole);
        var land = CopperSize(hole);
        var footprint = new Footprint
        {
            Reference = hole.Reference, Value = $"Mechanical hole {hole.Id}", LibraryId = HoleLibraryPrefix + hole.Id,
            Position = hole.Center, Side = BoardSide.Front, IsPlaced = true, IsLocked = true, IsThroughHole = true,
            IsBoardOnly = true, ExcludeFromBom = true, ExcludeFromPosFiles = true
        };
        // The pad number is "1" for PTH and empty for NPTH. The pad spans all copper layers plus
        // both mask layers, and its OriginalLayerStrings must equal s_mechanicalHoleLayerStrings
        // exactly for CheckHoles to pass.
        var pad = new Pad
        {
            Number = hole.Plating == MechanicalHolePlating.Plated ? "1" : string.Empty,
            AbsolutePosition = hole.Center, Attribute = hole.Plating == MechanicalHolePlating.Plated ? PadMountType.Pth : PadMountType.Npth,
            Layer = LayerId.FCu, NetCode = netCode, IsLocked = true, Orientation = hole.Rotation,
            Padstack = { Drill = new DrillProps
            {
                Shape = hole.Shape == MechanicalHoleShape.Slot ? PadDrillShape.Oblong : PadDrillShape.Circle,
                Size = drill
            }, Layers = LayerSet.AllCopperLayers.Union(LayerSet.Of(LayerId.FMask, LayerId.BMask)) },
            OriginalLayerStrings = { "*.Cu", "*.Mask" }
        };
        // Only the F.Cu copper entry is set; CheckHoles reads it back through
        // GetPrimaryCopperProps.
        pad.Padstack.CopperLayers[LayerId.FCu] = new CopperLayerProps
        {
            Shape = new ShapeProps { Shape = hole.Shape == MechanicalHoleShape.Slot ? PadShape.Oval : PadShape.Circle, Size = land }
        };
        footprint.Pads.Add(pad);
        // Both courtyards use half the head diameter with integer division, so 3001 nm gives a
        // radius of 1500. CheckCourtyard divides the same way, so the two sides agree.
        footprint.Graphics.Add(CourtyardCircle(hole.Center, hole.HeadDiameter / 2, LayerId.FCrtYd));
        footprint.Graphics.Add(CourtyardCircle(hole.Center, hole.HeadDiameter / 2, LayerId.BCrtYd));
        board.Footprints.Add(footprint);
        // The footprint is registered in both Footprints and FileOrderedItems, as AddKeepout does
        // for zones.
        board.FileOrderedItems.Add(footprint);
    }

    /// <summary>
    /// AbsoluteEnd is placed one radius to the right of the centre. The checked addition throws
    /// OverflowException instead of wrapping near long.MaxValue.
    /// </summary>
    private static Shape CourtyardCircle(Vector2L center, long radius, LayerId layer) => new()
    {
        ShapeType = ShapeType.Circle, Layer = layer, StrokeWidth = CourtyardStrokeWidth,
        AbsoluteCenter = center, AbsoluteEnd = new Vector2L(checked(center.X + radius), center.Y), Radius = radius
    };

    private static void AddKeepout(Board board, ResolvedMechanicalKeepout keepout)
    {
        var zone = new Zone
        {
            Name = KeepoutNamePrefix + keepout.Id, NetCode = 0, Layers = keepout.Layers, IsRuleArea = true, IsLocked = true,
            KeepoutNoFootprints = keepout.NoFootprints, KeepoutNoTracks = keepout.NoTracks, KeepoutNoVias = keepout.NoVias,
            KeepoutNoPads = keepout.NoPads, KeepoutNoCopperPour = keepout.NoCopperPour
        };
        // The spread copies the contract polygon into a fresh list, so the zone does not hold the
        // contract's list instance.
        zone.Outlines.Add([.. keepout.Polygon]);
        board.Zones.Add(zone);
        board.FileOrderedItems.Add(zone);
    }

    private static void CheckProperty(Board board, string name, string expected, List<string> errors)
    {
        // A missing key leaves actual null and is reported as "<missing>". A missing key or a
        // mismatch each yields one message per property.
        if (!board.Properties.TryGetValue(name, out var actual) || !string.Equals(actual, expected, StringComparison.Ordinal))
            errors.Add($"board property '{name}' is '{actual ?? "<missing>"}', expected '{expected}'");
    }

    private static void CheckOrigin(string name, Vector2L? actual, bool required, Vector2L expected, List<string> errors)
    {
        // A null actual never equals the expected point, so a required but absent origin is
        // reported as a mismatch.
        if (required && actual != expected) errors.Add($"{name} origin is {Format(actual)}, expected {Format(expected)}");
        if (!required && actual is not null) errors.Add($"{name} origin is present at {Format(actual)} although the contract disables it");
    }

    private static void CheckOutline(Board board, ResolvedMechanicalContract contract, List<string> errors)
    {
        // The comparison works like a multiset. Each expected primitive consumes the first
        // equivalent actual shape, and whatever remains afterwards is reported as a count.
        // Edge.Cuts graphics inside footprints count as well.
        var expectedOutline = contract.Contours.SelectMany(contour => contour.Shapes).ToList();
        var actual = board.Shapes.Concat(board.Footprints.SelectMany(footprint => footprint.Graphics.OfType<Shape>()))
            .Where(shape => shape.Layer == LayerId.EdgeCuts).ToList();
        foreach (var expected in expectedOutline)
        {
            var match = actual.FindIndex(actualShape => ShapeEquivalent(actualShape, expected, contract.GeometryTolerance));
            if (match < 0) errors.Add($"required Edge.Cuts {expected.ShapeType} primitive is missing or outside tolerance");
            else actual.RemoveAt(match);
        }
        if (actual.Count > 0) errors.Add($"board has {actual.Count} unexpected Edge.Cuts primitive(s) across board and footprints");
        // Only blocking topology diagnostics from BoardOutlineService become errors; non-blocking
        // ones are ignored.
        foreach (var diagnostic in BoardOutlineService.AnalyzeBoardOutline(board).Diagnostics.Where(item => item.IsBlocking))
            errors.Add($"shipped outline topology {diagnostic.Code}: {diagnostic.Message}");
    }

    private static void CheckHoles(Board board, ResolvedMechanicalContract contract, List<string> errors)
    {
        // Stray generated footprints are flagged by library prefix, not by reference, so a
        // footprint renamed away from its contract reference is still caught.
        var expectedReferences = contract.Holes.Select(hole => hole.Reference).ToHashSet(StringComparer.Ordinal);
        // Marker-prefixed non-contract references must not silently retain manufacturing state.
        foreach (var footprint in board.Footprints.Where(f => f.LibraryId.StartsWith(HoleLibraryPrefix, StringComparison.Ordinal) && !expectedReferences.Contains(f.Reference)))
            errors.Add($"unexpected contract-generated mechanical hole footprint '{footprint.Reference}'");
        foreach (var expected in contract.Holes)
        {
            // If the reference is missing or duplicated, the remaining checks for that hole are
            // skipped because there is no single footprint to inspect.
            var footprints = board.Footprints.Where(f => string.Equals(f.Reference, expected.Reference, StringComparison.Ordinal)).ToList();
            if (footprints.Count == 0) { errors.Add($"required mechanical hole '{expected.Id}' ({expected.Reference}) is missing"); continue; }
            if (footprints.Count > 1) { errors.Add($"mechanical hole '{expected.Id}' reference '{expected.Reference}' occurs {footprints.Count} times"); continue; }
            var footprint = footprints[0];
            if (!string.Equals(footprint.LibraryId, HoleLibraryPrefix + expected.Id, StringComparison.Ordinal) || !footprint.IsBoardOnly || !footprint.IsLocked || !footprint.IsThroughHole || !footprint.ExcludeFromBom || !footprint.ExcludeFromPosFiles)
                errors.Add($"mechanical hole '{expected.Id}' is not the locked board-only, production-excluded generated feature");
            if (!Near(footprint.Position, expected.Center, contract.GeometryTolerance))
                errors.Add($"mechanical hole '{expected.Id}' centre is {Format(footprint.Position)}, expected {Format(expected.Center)}");
            // All pad-level checks below assume exactly one pad, so any other count skips them.
            if (footprint.Pads.Count != 1) { errors.Add($"mechanical hole '{expected.Id}' has {footprint.Pads.Count} pads, expected one"); continue; }
            var pad = footprint.Pads[0];
            var expectedAttribute = expected.Plating == MechanicalHolePlating.Plated ? PadMountType.Pth : PadMountType.Npth;
            var expectedNumber = expected.Plating == MechanicalHolePlating.Plated ? "1" : string.Empty;
            var expectedDrillShape = expected.Shape == MechanicalHoleShape.Slot ? PadDrillShape.Oblong : PadDrillShape.Circle;
            var expectedDrill = DrillSize(expected);
            // AddHole puts the rotation on the pad and leaves the footprint orientation untouched.
            // Summing the two accepts any split between footprint and pad orientation.
            var effectiveRotation = footprint.Orientation + pad.Orientation;
            if (pad.Attribute != expectedAttribute || !string.Equals(pad.Number, expectedNumber, StringComparison.Ordinal)
                || !s_mechanicalHoleLayerStrings.SequenceEqual(pad.OriginalLayerStrings, StringComparer.Ordinal)
                || pad.Layer != LayerId.FCu || !Near(pad.AbsolutePosition, expected.Center, contract.GeometryTolerance)
                || pad.Padstack.Drill.Shape != expectedDrillShape || !Near(pad.Padstack.Drill.Size, expectedDrill, contract.GeometryTolerance)
                || !RotationEquivalent(effectiveRotation, expected.Rotation, expected.Shape))
                errors.Add($"mechanical hole '{expected.Id}' drill/plating/rotation does not match the contract");
            // The land must be centred on the drill (zero offset). A pad with no primary copper
            // props fails this check.
            var copper = pad.Padstack.GetPrimaryCopperProps()?.Shape;
            var expectedLand = CopperSize(expected);
            var expectedShape = expected.Shape == MechanicalHoleShape.Slot ? PadShape.Oval : PadShape.Circle;
            if (copper is null || copper.Shape != expectedShape || copper.Offset != Vector2L.Zero || !Near(copper.Size, expectedLand, contract.GeometryTolerance))
                errors.Add($"mechanical hole '{expected.Id}' copper/land geometry does not match the contract");
            // An unknown net code and an absent expected net both compare as the empty string, so
            // an NPTH hole on net 0 with no NetName passes when net 0's name is empty or the code
            // is missing from Nets.
            var actualNet = board.Nets.GetByCode(pad.NetCode)?.Name;
            if (!string.Equals(actualNet ?? string.Empty, expected.NetName ?? string.Empty, StringComparison.Ordinal))
                errors.Add($"mechanical hole '{expected.Id}' is on net '{actualNet}', expected '{expected.NetName ?? "<none>"}'");
            CheckCourtyard(footprint, expected, contract.GeometryTolerance, errors);
        }
    }

    /// <summary>
    /// One matching circle per courtyard layer is enough; extra courtyard graphics are not
    /// rejected.
    /// </summary>
    private static void CheckCourtyard(Footprint footprint, ResolvedMechanicalHole hole, long tolerance, List<string> errors)
    {
        foreach (var layer in new[] { LayerId.FCrtYd, LayerId.BCrtYd })
            if (!footprint.Graphics.OfType<Shape>().Any(shape => shape.Layer == layer && shape.ShapeType == ShapeType.Circle
                && Near(shape.AbsoluteCenter, hole.Center, tolerance) && Near(shape.Radius, hole.HeadDiameter / 2, tolerance)))
                errors.Add($"mechanical hole '{hole.Id}' lacks its {layer} hardware-envelope courtyard");
    }

    private static void CheckKeepouts(Board board, ResolvedMechanicalContract contract, List<string> errors)
    {
        // Zones owned by footprints are included, so a keepout moved into a footprint is still
        // found and counted as a duplicate or stray.
        var zones = board.Zones.Concat(board.Footprints.SelectMany(footprint => footprint.Zones)).ToList();
        var expectedNames = contract.Keepouts.Select(keepout => KeepoutNamePrefix + keepout.Id).ToHashSet(StringComparer.Ordinal);
        // Marker-prefixed but non-contract keepout rule areas likewise fail closed.
        foreach (var zone in zones.Where(z => z.Name?.StartsWith(KeepoutNamePrefix, StringComparison.Ordinal) == true && !expectedNames.Contains(z.Name!)))
            errors.Add($"unexpected contract-generated mechanical keepout '{zone.Name}'");
        foreach (var expected in contract.Keepouts)
        {
            var name = KeepoutNamePrefix + expected.Id;
            var matches = zones.Where(zone => string.Equals(zone.Name, name, StringComparison.Ordinal)).ToList();
            if (matches.Count == 0) { errors.Add($"required mechanical keepout '{expected.Id}' is missing"); continue; }
            if (matches.Count > 1) { errors.Add($"mechanical keepout '{expected.Id}' occurs {matches.Count} times"); continue; }
            var zone = matches[0];
            // A single message covers the rule-area status, lock, net, layer set and all five
            // prohibition flags.
            if (!zone.IsRuleArea || !zone.IsLocked || zone.NetCode != 0 || zone.Layers != expected.Layers
                || zone.KeepoutNoFootprints != expected.NoFootprints || zone.KeepoutNoTracks != expected.NoTracks || zone.KeepoutNoVias != expected.NoVias
                || zone.KeepoutNoPads != expected.NoPads || zone.KeepoutNoCopperPour != expected.NoCopperPour)
                errors.Add($"mechanical keepout '{expected.Id}' layer scope or prohibition flags do not match");
            // Exactly one outline is allowed. Holes or extra outlines added to the zone make it
            // fail.
            if (zone.Outlines.Count != 1 || !PolygonEquivalent(zone.Outlines[0], expected.Polygon, contract.GeometryTolerance))
                errors.Add($"mechanical keepout '{expected.Id}' polygon does not match the contract");
        }
    }

    /// <summary>
    /// Lines and arcs match in either direction; arcs must also share their midpoint. Any shape
    /// type other than line, arc or circle never matches, so such an expected primitive is always
    /// reported missing.
    /// </summary>
    private static bool ShapeEquivalent(Shape actual, Shape expected, long tolerance)
    {
        if (actual.ShapeType != expected.ShapeType) return false;
        return actual.ShapeType switch
        {
            ShapeType.Line => (Near(actual.AbsoluteStart, expected.AbsoluteStart, tolerance) && Near(actual.AbsoluteEnd, expected.AbsoluteEnd, tolerance))
                || (Near(actual.AbsoluteStart, expected.AbsoluteEnd, tolerance) && Near(actual.AbsoluteEnd, expected.AbsoluteStart, tolerance)),
            ShapeType.Arc => Near(actual.AbsoluteMid, expected.AbsoluteMid, tolerance) && ((Near(actual.AbsoluteStart, expected.AbsoluteStart, tolerance) && Near(actual.AbsoluteEnd, expected.AbsoluteEnd, tolerance))
                || (Near(actual.AbsoluteStart, expected.AbsoluteEnd, tolerance) && Near(actual.AbsoluteEnd, expected.AbsoluteStart, tolerance))),
            ShapeType.Circle => Near(actual.AbsoluteCenter, expected.AbsoluteCenter, tolerance) && Near(actual.Radius, expected.Radius, tolerance),
            _ => false
        };
    }

    /// <summary>
    /// Tries every starting vertex in both directions, which costs quadratic time. For example,
    /// expected [A,B,C] matches actual [C,B,A] at start 2 with step -1, which visits indexes 2, 1,
    /// 0.
    /// </summary>
    private static bool PolygonEquivalent(List<Vector2L> actual, IReadOnlyList<Vector2L> expected, long tolerance)
    {
        // Empty polygons never match, even against another empty polygon.
        if (actual.Count != expected.Count || actual.Count == 0) return false;
        for (var start = 0; start < actual.Count; start++)
            if (MatchesPolygon(actual, expected, start, 1, tolerance) || MatchesPolygon(actual, expected, start, -1, tolerance)) return true;
        return false;
    }

    private static bool MatchesPolygon(List<Vector2L> actual, IReadOnlyList<Vector2L> expected, int start, int step, long tolerance)
    {
        for (var index = 0; index < expected.Count; index++)
        {
            // With a step of -1 the C# remainder can be negative. For 4 vertices, start 0 and
            // index 1 give -1, which the next line corrects to 3.
            var actualIndex = (start + step * index) % actual.Count;
            if (actualIndex < 0) actualIndex += actual.Count;
            if (!Near(actual[actualIndex], expected[index], tolerance)) return false;
        }
        return true;
    }

    private static bool Near(Vector2L left, Vector2L right, long tolerance) => Near(left.X, right.X, tolerance) && Near(left.Y, right.Y, tolerance);
    /// <summary>
    /// Subtracting in decimal avoids long overflow when the coordinates lie far apart. The
    /// tolerance applies to each axis separately, so the accepted region is a square, not a circle.
    /// </summary>
    private static bool Near(long left, long right, long tolerance) => Math.Abs((decimal)left - right) <= tolerance;

    /// <summary>
    /// For a slot the drill size is (slot length, diameter), and SlotLength must be set, otherwise
    /// .Value throws. A round hole is diameter by diameter.
    /// </summary>
    private static Vector2L DrillSize(ResolvedMechanicalHole hole) => hole.Shape == MechanicalHoleShape.Slot
        ? new Vector2L(hole.SlotLength!.Value, hole.Diameter) : new Vector2L(hole.Diameter, hole.Diameter);

    /// <summary>
    /// The slot land grows along its long axis by the same annular excess as across it. Diameter
    /// 3,000,000, pad 6,000,000 and slot 8,000,000 give a land of (11,000,000, 6,000,000). Without
    /// a PadDiameter the land equals the drill.
    /// </summary>
    private static Vector2L CopperSize(ResolvedMechanicalHole hole)
    {
        var annularDiameter = hole.PadDiameter ?? hole.Diameter;
        return hole.Shape == MechanicalHoleShape.Slot
            ? new Vector2L(checked(hole.SlotLength!.Value + annularDiameter - hole.Diameter), annularDiameter)
            : new Vector2L(annularDiameter, annularDiameter);
    }

    /// <summary>
    /// Slots repeat every 180 degrees, so actual 270 and expected 90 give a difference of 180 % 180
    /// = 0 and match. For a circle, actual 10 and expected 350 give -340, which wraps to 20 and
    /// fails.
    /// </summary>
    private static bool RotationEquivalent(Angle actual, Angle expected, MechanicalHoleShape shape)
    {
        var period = shape == MechanicalHoleShape.Slot ? 180d : 360d;
        var delta = (actual.Degrees - expected.Degrees) % period;
        // These two steps fold the remainder into the range (-period/2, period/2] before the
        // tolerance test.
        if (delta > period / 2) delta -= period;
        if (delta <= -period / 2) delta += period;
        return Math.Abs(delta) <= AngleToleranceDegrees;
    }

    /// <summary>
    /// The order matters because SequenceEqual compares position by position.
    /// </summary>
    private static readonly string[] s_mechanicalHoleLayerStrings = ["*.Cu", "*.Mask"];

    private static string Format(Vector2L? point)
    {
        return point is { } value ? $"({value.X}, {value.Y}) nm" : "<missing>";
    }

    /// <summary>
    /// The single message is wrapped as the exception's one-item error list.
    /// </summary>
    private static MechanicalIntentException MechanicalFailure(string error) => new([error]);
}
