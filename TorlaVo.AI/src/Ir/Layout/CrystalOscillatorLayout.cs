/*
 * Lays out a three-part crystal oscillator block as one horizontal row. The row has a crystal
 * whose two pins share Y, with one vertical load capacitor outside each crystal pin. Recognizes
 * and TryBuild both run TryResolveTopology, so TryBuild only builds blocks that Recognizes would
 * accept. TryBuild picks poses, places the capacitors relative to the crystal pins, and shifts the
 * whole row right to leave room for leading text. It then wires and checks the row, and only after
 * that adds net labels. On any failure the returned scratch plan is the empty one created at
 * entry.
 */
using TorlaVo.AI.Ir.Layout.Engine;
using TorlaVo.AI.Ir.Layout.Engine.Strategies;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Crystal block: X1 horizontal, load capacitors vertical below the pins the
/// crystal drives. Refuses any topology whose passives feed neither crystal pin.
/// </summary>
internal static class CrystalOscillatorLayout
{
    /// <summary>
    /// Horizontal distance from each crystal pin to the signal pin of its load capacitor, which
    /// sits outward at the same Y.
    /// </summary>
    private const long SignalGap = 50800L;
    private const long CapTextSideOffset = 50800L;
    /// <summary>
    /// Floor for the space reserved left of the row; longer leading text raises the reserve above
    /// it.
    /// </summary>
    private const long MinimumLeadingReserve = 76200L;
    /// <summary>
    /// Added to the per-character text width in the leading reserve, and also used as the Y step
    /// between the two capacitor text positions.
    /// </summary>
    private const long LabelPadding = 25400L;

    /// <summary>
    /// A yes/no check only; the resolved crystal and capacitors are discarded.
    /// </summary>
    internal static bool Recognizes(IReadOnlyList<DesignPart> block)
    {
        ArgumentNullException.ThrowIfNull(block);
        return TryResolveTopology(block, out _, out _);
    }

    internal static bool TryBuild(
        Engine.BlockLayoutContext ctx,
        out SchematicLayoutPlan scratch,
        out FragmentFallbackReason reason)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        scratch = new SchematicLayoutPlan();
        // Reason reported by every early false return before the routed candidate is checked.
        reason = FragmentFallbackReason.UnsupportedGeometry;

        if (!TryResolveTopology(ctx.Block, out var crystal, out var loadCaps))
            return false;

        // X1 horizontal: select the 0/90 pose on which its two pins share Y.
        if (!TryHorizontalCrystalPose(ctx.Geom, crystal, out var crystalPose,
                out var leftPinKey, out var rightPinKey))
            return false;

        var leftNet = crystal.PinNets[leftPinKey];
        var rightNet = crystal.PinNets[rightPinKey];
        // TryResolveTopology ensures the two capacitors feed two distinct nets, both crystal nets,
        // so each Single finds exactly one capacitor.
        var leftCap = loadCaps.Single(cap => cap.SignalNet.Equals(leftNet, StringComparison.Ordinal));
        var rightCap = loadCaps.Single(cap => cap.SignalNet.Equals(rightNet, StringComparison.Ordinal));

        if (!TryVerticalLoadCapPose(ctx.Geom, leftCap, out var leftPose)
            || !TryVerticalLoadCapPose(ctx.Geom, rightCap, out var rightPose))
            return false;

        // The crystal starts at X zero on the snapped lane Y; its final X comes from one shift
        // applied to all three origins.
        var crystalY = LayoutGrid.SnapCoord(ctx.BuildLaneY);
        var crystalOrigin = new Vector2L(0L, crystalY);
        var crystalPinLeft = ctx.Geom.PinPosition(
            crystal, leftPinKey, crystalOrigin, crystalPose.Orientation, crystalPose.Mirror);
        var crystalPinRight = ctx.Geom.PinPosition(
            crystal, rightPinKey, crystalOrigin, crystalPose.Orientation, crystalPose.Mirror);

        // Each capacitor's signal pin lands SignalGap outside its crystal pin at the same Y, so
        // the signal wire can run straight; an off-grid origin aborts the build.
        if (!TryPlaceCapAtSignal(ctx.Geom, leftCap, leftPose,
                new Vector2L(crystalPinLeft.X - SignalGap, crystalPinLeft.Y), out var leftOrigin)
            || !TryPlaceCapAtSignal(ctx.Geom, rightCap, rightPose,
                new Vector2L(crystalPinRight.X + SignalGap, crystalPinRight.Y), out var rightOrigin))
            return false;

        var leftCapBox = ctx.Geom.SymbolBox(leftCap.Part, leftOrigin, leftPose.Orientation, leftPose.Mirror);
        var crystalBox = ctx.Geom.SymbolBox(crystal, crystalOrigin, crystalPose.Orientation, crystalPose.Mirror);
        var rightCapBox = ctx.Geom.SymbolBox(rightCap.Part, rightOrigin, rightPose.Orientation, rightPose.Mirror);
        // Leftmost edge of the three unshifted boxes, which the shift moves to OriginX plus the
        // reserve.
        var minimumX = Math.Min(
            leftCapBox.Position.X,
            Math.Min(crystalBox.Position.X, rightCapBox.Position.X));
        // The reserve covers the longest of the left net name, left capacitor reference and value.
        // A seven-character net gives 7 × 12700 + 25400 = 114300, above the 76200 floor; a
        // three-character one gives 63500, so the floor is used.
        var leadingNetWidth = new[]
        {
            leftNet,
            leftCap.Part.RefDes,
            leftCap.Part.Value,
        }.Max(text => text.Length);
        // checked makes an overflowing width throw OverflowException instead of wrapping.
        var leadingReserve = Math.Max(MinimumLeadingReserve, checked(leadingNetWidth * 12700L + LabelPadding));
        // Snapping up keeps the shift on grid without cutting into the reserve.
        var xShift = LayoutGrid.SnapCoordUp(ctx.OriginX + leadingReserve - minimumX);
        var shift = new Vector2L(xShift, 0);
        crystalOrigin += shift;
        leftOrigin += shift;
        rightOrigin += shift;

        // Boxes are taken again at the shifted origins because capacitor text X is snapped from
        // absolute box edges.
        var crystalShiftedBox = ctx.Geom.SymbolBox(crystal, crystalOrigin, crystalPose.Orientation, crystalPose.Mirror);
        var leftShiftedBox = ctx.Geom.SymbolBox(leftCap.Part, leftOrigin, leftPose.Orientation, leftPose.Mirror);
        var rightShiftedBox = ctx.Geom.SymbolBox(rightCap.Part, rightOrigin, rightPose.Orientation, rightPose.Mirror);

        // Left capacitor text goes to its left and right capacitor text to its right, with the
        // crystal text stacked above.
        IReadOnlyList<PlacedSymbol> symbols =
        [
            new PlacedSymbol(leftCap.Part, leftOrigin, leftPose.Orientation, leftPose.Mirror,
                CapText(leftShiftedBox, leftOrigin, side: -1), HideValue: false),
            new PlacedSymbol(crystal, crystalOrigin, crystalPose.Orientation, crystalPose.Mirror,
                SymbolTextPlacer.Place(crystalShiftedBox, crystalOrigin, SymbolTextConvention.StackedAbove),
                HideValue: false),
            new PlacedSymbol(rightCap.Part, rightOrigin, rightPose.Orientation, rightPose.Mirror,
                CapText(rightShiftedBox, rightOrigin, side: +1), HideValue: false),
        ];

        var candidate = new SchematicLayoutPlan();
        // Wiring goes into a fresh candidate, so a rejected layout is never handed back in
        // scratch.
        WireBlockGeneralStrategy.WirePlaced(candidate, ctx.Geom, symbols, crystalY);

        // The foreign-pin preflight and the readability check must both pass; failing either one
        // changes the reason to NoCleanPlacement.
        if (!FragmentPreflight.IsClean(candidate, ctx.Geom, ctx.ForeignPins)
            || !McuDecouplingLayout.RoutedCandidateIsReadable(candidate, ctx.Geom))
        {
            reason = FragmentFallbackReason.NoCleanPlacement;
            return false;
        }

        // Crystal pins are interior. The exterior load-cap net ends carry the
        // retained labels.
        AddRetainedLabel(candidate, ctx, leftCap, leftOrigin, leftPose,
            TextJustifyH.Right);
        AddRetainedLabel(candidate, ctx, rightCap, rightOrigin, rightPose,
            TextJustifyH.Left);

        scratch = candidate;
        return true;
    }

    /// <summary>Recognizes one two-pin crystal and one capacitor per crystal
    /// signal, each capacitor's other pin on a ground net distinct from the
    /// crystal nets; nothing outside that topology.</summary>
    private static bool TryResolveTopology(
        IReadOnlyList<DesignPart> block,
        out DesignPart? crystal,
        out List<LoadCap>? loadCaps)
    {
        crystal = null;
        loadCaps = null;

        // Exactly three parts: one crystal and two capacitors.
        if (block.Count != 3)
            return false;

        var crystals = block
            .Where(part => part.SymbolLibId.StartsWith("Device:Crystal", StringComparison.Ordinal))
            .ToList();
        if (crystals.Count != 1)
            return false;

        var foundCrystal = crystals[0];
        crystal = foundCrystal;

        // The crystal needs exactly two pins, on two different nets, both of them signal nets.
        if (foundCrystal.PinNets.Count != 2
            || foundCrystal.PinNets.Values.Distinct(StringComparer.Ordinal).Count() != 2
            || foundCrystal.PinNets.Values.Any(net => !LayoutNets.IsSignal(net)))
        {
            crystal = null;
            return false;
        }

        var crystalNets = new HashSet<string>(foundCrystal.PinNets.Values, StringComparer.Ordinal);
        var caps = new List<LoadCap>(2);

        // Any remaining part that lacks the capacitor prefix or has other than two pins rejects
        // the whole block.
        foreach (var part in block.Where(part => part != foundCrystal))
        {
            if (!part.SymbolLibId.StartsWith("Device:C", StringComparison.Ordinal) || part.PinNets.Count != 2)
            {
                crystal = null;
                return false;
            }

            // With two pins, requiring one pin on a crystal net and one on a ground net decides
            // which key is the signal pin and which is the ground pin.
            var signalPins = part.PinNets
                .Where(pin => crystalNets.Contains(pin.Value))
                .ToList();
            var groundPins = part.PinNets
                .Where(pin => LayoutNets.IsGround(pin.Value))
                .ToList();
            if (signalPins.Count != 1 || groundPins.Count != 1)
            {
                crystal = null;
                return false;
            }

            caps.Add(new LoadCap(part, signalPins[0].Key, groundPins[0].Key,
                signalPins[0].Value, groundPins[0].Value));
        }

        // Every crystal signal needs its own load capacitor; placement keys the
        // capacitor by the net it feeds, so reuse or a third cap is refused.
        if (caps.Select(cap => cap.SignalNet).Distinct(StringComparer.Ordinal).Count() != 2
            || caps.Select(cap => cap.GroundNet).Distinct(StringComparer.Ordinal).Count() != 1)
        {
            crystal = null;
            return false;
        }

        // At this point the two capacitors share one ground net and together cover both crystal
        // nets.
        loadCaps = caps;
        return true;
    }

    private static bool TryHorizontalCrystalPose(
        IPinGeometry geom,
        DesignPart crystal,
        out PartPose pose,
        out string leftPinKey,
        out string rightPinKey)
    {
        // Sorting makes the probe order independent of dictionary order; left and right are then
        // decided by pin X, not by key.
        var pinKeys = crystal.PinNets.Keys
            .OrderBy(key => key, StringComparer.Ordinal)
            .ToArray();
        // Only 0 and 90 degrees, unmirrored, are tried, and 0 wins when both work.
        foreach (var orientation in new double[] { 0.0, 90.0 })
        {
            try
            {
                var firstPin = geom.PinPosition(crystal, pinKeys[0], Vector2L.Zero,
                    orientation, MirrorDirection.None);
                var secondPin = geom.PinPosition(crystal, pinKeys[1], Vector2L.Zero,
                    orientation, MirrorDirection.None);
                // A horizontal crystal needs its pins on the same Y and at different X.
                if (firstPin.Y != secondPin.Y || firstPin.X == secondPin.X)
                    continue;
                pose = new PartPose(orientation, MirrorDirection.None);
                leftPinKey = firstPin.X < secondPin.X ? pinKeys[0] : pinKeys[1];
                rightPinKey = firstPin.X < secondPin.X ? pinKeys[1] : pinKeys[0];
                return true;
            }
            catch (Exception ex) when (ex is KeyNotFoundException
                                           or InvalidOperationException
                                           or SchematicCompilerContractException)
            {
                // A geometry lookup failure ends the search instead of moving on to the next
                // angle.
                break;
            }
        }

        pose = default;
        leftPinKey = string.Empty;
        rightPinKey = string.Empty;
        return false;
    }

    private static bool TryVerticalLoadCapPose(IPinGeometry geom, LoadCap cap, out PartPose pose)
    {
        // Candidates are tried in order. The first one that puts the signal pin at the ground
        // pin's X and at a smaller Y wins.
        foreach (var candidate in new[]
        {
            new PartPose(0.0, MirrorDirection.None),
            new PartPose(0.0, MirrorDirection.Y),
            new PartPose(90.0, MirrorDirection.None),
            new PartPose(90.0, MirrorDirection.Y),
        })
        {
            try
            {
                var signalPin = geom.PinPosition(cap.Part, cap.SignalPinKey,
                    Vector2L.Zero, candidate.Orientation, candidate.Mirror);
                var groundPin = geom.PinPosition(cap.Part, cap.GroundPinKey,
                    Vector2L.Zero, candidate.Orientation, candidate.Mirror);
                if (signalPin.X == groundPin.X && signalPin.Y < groundPin.Y)
                {
                    pose = candidate;
                    return true;
                }
            }
            catch (Exception ex) when (ex is KeyNotFoundException
                                           or InvalidOperationException
                                           or SchematicCompilerContractException)
            {
                // As with the crystal, a geometry failure stops the search at once.
                break;
            }
        }

        pose = default;
        return false;
    }

    private static bool TryPlaceCapAtSignal(
        IPinGeometry geom,
        LoadCap cap,
        PartPose pose,
        Vector2L targetSignal,
        out Vector2L origin)
    {
        var signalOffset = geom.PinPosition(cap.Part, cap.SignalPinKey,
            Vector2L.Zero, pose.Orientation, pose.Mirror);
        // The origin is chosen so the pin lands on the target; for example, target (1000, 500)
        // with pin offset (0, -200) gives origin (1000, 700).
        origin = targetSignal - signalOffset;
        // An off-grid origin is refused rather than snapped, since snapping would move the pin off
        // its target.
        return LayoutGrid.Snap(origin) == origin;
    }

    private static TextPlacement CapText(Box2L box, Vector2L origin, int side)
    {
        // A negative side puts the text left of the box, snapped down away from it; any other
        // value puts it right of the box, snapped up.
        var x = side < 0
            ? LayoutGrid.SnapCoordDown(box.Position.X - CapTextSideOffset)
            : LayoutGrid.SnapCoordUp(box.Right + CapTextSideOffset);
        // Both positions are relative to the capacitor origin, at the same X and LabelPadding
        // apart in Y.
        return new TextPlacement(new Vector2L(x - origin.X, 0L),
            new Vector2L(x - origin.X, LabelPadding));
    }

    private static void AddRetainedLabel(SchematicLayoutPlan plan,
        Engine.BlockLayoutContext ctx,
        LoadCap cap,
        Vector2L origin,
        PartPose pose,
        TextJustifyH justify)
    {
        // Only a capacitor whose signal net is a feed net gets a label; the others are left
        // unlabeled.
        if (!ctx.FeedNets.Contains(cap.SignalNet, StringComparer.Ordinal))
            return;

        var pinPosition = ctx.Geom.PinPosition(cap.Part, cap.SignalPinKey, origin,
            pose.Orientation, pose.Mirror);
        // The left capacitor is given Right and the right one Left, so each label's text runs away
        // from the row.
        plan.Labels.Add(new PlannedLabel(cap.SignalNet, pinPosition, 0.0,
            justify, TextJustifyV.Center));
    }

    /// <summary>
    /// The pin keys and nets of one load capacitor, as resolved from its PinNets.
    /// </summary>
    private sealed record LoadCap(DesignPart Part, string SignalPinKey, string GroundPinKey,
        string SignalNet, string GroundNet);

    /// <summary>
    /// Rotation in degrees, paired with a mirror direction.
    /// </summary>
    private readonly record struct PartPose(double Orientation, MirrorDirection Mirror);
}
