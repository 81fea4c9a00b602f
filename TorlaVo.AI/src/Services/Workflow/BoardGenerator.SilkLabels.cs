/*
 * Places front-silkscreen labels for a generated board and finds free floor-plan slots for
 * footprint boxes. AddConnectorSilkMarkings collects mask-opening and silk-graphic obstacles and
 * existing label boxes, then for each connector pad calls PlaceSilkLabelNearPad, which asks
 * SearchClearSilkSpot for a spot and appends the new label's box to the shared silkBoxes list so
 * later labels keep clear of it. All label-to-label spacing is judged by
 * PcbSilkTextSpacingGeometry with both boxes on F.SilkS. PatchFootprintReferenceAt keeps a
 * footprint's raw Reference property text and its PcbText position in step. BlockAnchor maps block
 * instance names to fixed coordinates, and FindFreeSlot and TryFindFreeSlot scan a 0.5 mm grid
 * from an anchor for a box that clears the occupied ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorlaVo.AI.Services.Workflow;

public static partial class BoardGenerator
{
    /// <summary>
    /// True when the candidate ink box lacks F.SilkS clearance to the ink box of any other
    /// reference; the entry whose key equals selfId is skipped so a label is never tested against
    /// its own ink. An empty dictionary gives false.
    /// </summary>
    private static bool SilkInkViolatesOtherReferenceSpacing(
        TorlaVo.Core.Geometry.Box2L candidateInkBounds,
        System.Collections.Generic.IReadOnlyDictionary<System.Guid, TorlaVo.Core.Geometry.Box2L> referenceInkBounds,
        System.Guid selfId)
    {
        foreach ((System.Guid otherId, TorlaVo.Core.Geometry.Box2L otherInk) in referenceInkBounds)
        {
            if (otherId == selfId)
            {
                continue;
            }

            if (TorlaVo.Core.Rendering.PcbSilkTextSpacingGeometry.HasInsufficientClearance(
                TorlaVo.Core.Model.Layers.LayerId.FSilkS,
                candidateInkBounds,
                TorlaVo.Core.Model.Layers.LayerId.FSilkS,
                otherInk))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when the candidate ink lies closer than 150_000 to any documentation text box by
    /// BoundingBoxClearanceIu; a clearance of exactly 150_000 passes, and an empty list gives
    /// false.
    /// </summary>
    private static bool ReferenceInkViolatesDocumentationTextSpacing(
        TorlaVo.Core.Geometry.Box2L candidateInkBounds,
        System.Collections.Generic.IReadOnlyList<TorlaVo.Core.Geometry.Box2L> documentationTextInk)
    {
        foreach (TorlaVo.Core.Geometry.Box2L doc in documentationTextInk)
        {
            if (TorlaVo.Core.Rendering.PcbSilkTextSpacingGeometry.BoundingBoxClearanceIu(candidateInkBounds, doc)
                < 150_000)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes the given local position back to the footprint's Reference property, so the
    /// exported .kicad_pcb carries the same label position as the board's silk model.
    /// </summary>
    private static void PatchFootprintReferenceAt(TorlaVo.Core.Model.Footprint fp, TorlaVo.Core.Model.PcbText refText, TorlaVo.Core.Geometry.Vector2L localNm)
    {
        // Nanometres become millimetres with up to six decimals and an invariant culture, so a
        // local position of (1_270_000, -2_540_000) gives "(at 1.27 -2.54" whatever the thread's
        // locale.
        var x = (localNm.X / 1e6).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        var y = (localNm.Y / 1e6).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        var replacement = "(at " + x + " " + y;
        // Every property node that opens as a Reference property and holds an at token is patched,
        // not just the first; only the first at token in each node is replaced, and text after the
        // matched token is kept.
        for (var i = 0; i < fp.PropertyNodes.Count; i++)
        {
            var raw = fp.PropertyNodes[i].RawText;
            if (!s_referencePropertyOpener.IsMatch(raw) || !s_atCoordinateToken.IsMatch(raw))
            {
                continue;
            }

            var patched = s_atCoordinateToken.Replace(raw, replacement, 1);
            // A node is rebuilt only when the text actually changed, so an unchanged position
            // leaves the original node object in place.
            if (!string.Equals(patched, raw, System.StringComparison.Ordinal))
            {
                fp.PropertyNodes[i] = new TorlaVo.Core.Model.UnknownSExprNode(patched);
            }
        }

        // The model text gets the same position as absolute board coordinates: the local offset
        // rotated by the footprint orientation and added to the footprint position. Clearing the
        // source-relative position stops an older relative offset from taking over.
        refText.AbsolutePosition = fp.Position + TorlaVo.Core.Geometry.Vector2L.Rotate(localNm, fp.Orientation);
        refText.SourceRelativePosition = null;
    }

    /// <summary>
    /// Silk markings beside connector pads: every pad on a named net gets its net's purpose
    /// tag, and pin 1 of a multi-pin connector gets a "1" marker. Each label goes to the
    /// nearest clear spot, away from mask openings, silk graphics and labels already placed.
    /// </summary>
    private static void AddConnectorSilkMarkings(TorlaVo.Core.Model.Board board, TorlaVo.AI.Ir.BoardDesign design)
    {
        // Without a usable outline there is nothing to keep labels inside, so no markings are
        // added.
        var bounds = BoardOutlineBounds(board);
        if (!bounds.ok)
        {
            return;
        }

        var outlineBounds = (bounds.minX, bounds.minY, bounds.maxX, bounds.maxY);
        var boardCenter = new TorlaVo.Core.Geometry.Vector2L((bounds.minX + bounds.maxX) / 2, (bounds.minY + bounds.maxY) / 2);

        var (circles, segments) = CollectFrontMaskApertureObstacles(board);
        var (silk, silkSegments) = CollectFrontSilkGraphicObstacles(board, true);
        // Mask openings and silk graphics are merged into one circle list and one segment list,
        // since the label search treats them alike.
        var allCircles = circles.Concat(silk.Select(o => (o.Center, o.Radius))).ToList();
        var allSegments = segments.Concat(silkSegments.Select(o => (o.A, o.B, o.HalfWidth))).ToList();
        // Reference designators already on the board: new labels keep their spacing from them.
        var silkBoxes = new System.Collections.Generic.List<(TorlaVo.Core.Geometry.Vector2L Center, long HalfW, long HalfH)>();
        foreach (var fp in board.Footprints)
        {
            // Only a footprint's first property text whose value is exactly "REF**" contributes a
            // box, sized by SilkTextHalfExtents at its absolute position.
            var refText = fp.PropertyTexts.FirstOrDefault(t => string.Equals(t.Value, "REF**", System.StringComparison.Ordinal));
            if (refText is not null)
            {
                var (refExtentW, refExtentH) = SilkTextHalfExtents(refText);
                silkBoxes.Add((refText.AbsolutePosition, refExtentW, refExtentH));
            }
        }

        // Connector parts are found from the design by IsConnectorPart and matched to board
        // footprints by reference text with ordinal comparison; a design with no connectors adds
        // nothing.
        var connectorRefs = new System.Collections.Generic.HashSet<string>(
            design.Parts.Where(IsConnectorPart).Select(part => part.RefDes),
            System.StringComparer.Ordinal);
        if (connectorRefs.Count == 0)
        {
            return;
        }

        // Connectors are handled in ordinal reference order, and labels placed for one connector
        // become obstacles for the next, so this order makes the result repeatable.
        foreach (var connector in board.Footprints.Where(f => connectorRefs.Contains(f.Reference))
            .OrderBy(f => f.Reference, System.StringComparer.Ordinal))
        {
            // Only pads on a net code above zero get a purpose tag; a connector with none of these
            // is skipped, pin-1 marker included.
            var ownPads = connector.Pads.Where(p => p.NetCode > 0).ToList();
            if (ownPads.Count == 0)
            {
                continue;
            }

            var padCenter = connector.Pads
                .Select(p => TorlaVo.Core.DesignQuality.BoardQualityContext.AbsolutePadPosition(connector, p))
                .ToList();
            // The connector centre is the middle of the bounding box of all its pad centres, not
            // their average.
            var connectorCenter = new TorlaVo.Core.Geometry.Vector2L(
                (padCenter.Min(p => p.X) + padCenter.Max(p => p.X)) / 2,
                (padCenter.Min(p => p.Y) + padCenter.Max(p => p.Y)) / 2);
            // The diagonal of the pad bounding box gives the row direction; for a single pad the
            // corners coincide and UnitToward returns (0, 1).
            var edgeBack = UnitToward(
                new TorlaVo.Core.Geometry.Vector2L(padCenter.Min(p => p.X), padCenter.Min(p => p.Y)),
                new TorlaVo.Core.Geometry.Vector2L(padCenter.Max(p => p.X), padCenter.Max(p => p.Y)));
            // Across the pad row, turned toward the board centre.
            var tailX = -edgeBack.Item2;
            // The tail is the row direction turned a quarter turn: a row along X gives edgeBack
            // (1, 0) and tail (0, 1). If that points away from the board centre (negative dot
            // product), it is reversed.
            var tailY = edgeBack.Item1;
            if ((boardCenter.X - connectorCenter.X) * tailX + (boardCenter.Y - connectorCenter.Y) * tailY < 0)
            {
                tailX = -tailX;
                tailY = -tailY;
            }

            // Pads spread along both axes: the pad's outward directions are tried first, and
            // the label may turn vertical.
            var spreadsBothAxes = padCenter.Select(p => p.X).Distinct().Count() > 1
                && padCenter.Select(p => p.Y).Distinct().Count() > 1;
            // Pin one is looked up among all pads, so it may be a pad without a net; it gets its
            // marker only on connectors with more than one pad.
            var pinOne = connector.Pads.FirstOrDefault(p => string.Equals(p.Number, "1", System.StringComparison.Ordinal));
            foreach (var pad in ownPads.OrderBy(p => p.Number, System.StringComparer.Ordinal))
            {
                // A pad whose net is missing or has a blank name gets an empty purpose and no
                // label.
                var purpose = ShortNetPurpose(board.Nets.GetByCode(pad.NetCode)?.Name ?? string.Empty);
                if (purpose.Length == 0)
                {
                    continue;
                }

                var padPos = TorlaVo.Core.DesignQuality.BoardQualityContext.AbsolutePadPosition(connector, pad);
                (double X, double Y)[] dirs;
                if (spreadsBothAxes)
                {
                    // On a two-axis connector the first choice is straight out from the connector
                    // centre, then the pure X and Y outward signs when the pad is off-centre on
                    // that axis, then both tail directions.
                    var fan = new System.Collections.Generic.List<(double X, double Y)> { UnitToward(connectorCenter, padPos) };
                    if (padPos.X != connectorCenter.X)
                    {
                        fan.Add((Math.Sign(padPos.X - connectorCenter.X), 0.0));
                    }

                    if (padPos.Y != connectorCenter.Y)
                    {
                        fan.Add((0.0, Math.Sign(padPos.Y - connectorCenter.Y)));
                    }

                    fan.Add((-tailX, -tailY));
                    fan.Add((tailX, tailY));
                    dirs = fan.ToArray();
                }
                else
                {
                    // A single-row connector only tries away from the board centre side first,
                    // then toward it.
                    dirs = new[] { (-tailX, -tailY), (tailX, tailY) };
                }

                PlaceSilkLabelNearPad(board, purpose, padPos, dirs, 800000L, 150000L, allCircles, allSegments, silkBoxes, outlineBounds, spreadsBothAxes);
            }

            if (pinOne is not null && connector.Pads.Count > 1)
            {
                var pinOnePos = TorlaVo.Core.DesignQuality.BoardQualityContext.AbsolutePadPosition(connector, pinOne);
                var (outX, outY) = UnitToward(connectorCenter, pinOnePos);
                // The "1" marker tries directly out from the connector centre first, then against
                // the tail, and is never turned vertical.
                PlaceSilkLabelNearPad(board, "1", pinOnePos, new[] { (outX, outY), (-tailX, -tailY) }, 800000L, 150000L, allCircles, allSegments, silkBoxes, outlineBounds, false);
            }
        }
    }

    /// <summary>
    /// Unit vector from <paramref name="from"/> toward <paramref name="to"/>; straight +Y when the points coincide.
    /// </summary>
    private static (double X, double Y) UnitToward(TorlaVo.Core.Geometry.Vector2L from, TorlaVo.Core.Geometry.Vector2L to)
    {
        double dx = to.X - from.X;
        double dy = to.Y - from.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // Coincident points yield (0, 1) rather than dividing by zero.
        return len > 0 ? (dx / len, dy / len) : (0.0, 1.0);
    }

    private static void PlaceSilkLabelNearPad(
        TorlaVo.Core.Model.Board board,
        string value,
        TorlaVo.Core.Geometry.Vector2L padPos,
        (double X, double Y)[] dirs,
        long height,
        long stroke,
        System.Collections.Generic.IReadOnlyList<(TorlaVo.Core.Geometry.Vector2L Center, long Radius)> circles,
        System.Collections.Generic.IReadOnlyList<(TorlaVo.Core.Geometry.Vector2L Start, TorlaVo.Core.Geometry.Vector2L End, long Stroke)> segments,
        System.Collections.Generic.List<(TorlaVo.Core.Geometry.Vector2L Center, long HalfW, long HalfH)> silkBoxes,
        (long minX, long minY, long maxX, long maxY) bounds,
        bool allowVertical = false)
    {
        // The horizontal box is tried first; only when no spot fits and vertical labels are
        // allowed are the half extents swapped and the search repeated, with the text then set at
        // 90 degrees.
        var (halfW, halfH) = ExactSilkLabelHalfExtents(value, height, stroke);
        var spot = SearchClearSilkSpot(padPos, dirs, halfW, halfH, circles, segments, silkBoxes, bounds);
        var flipped = false;
        if (spot is null && allowVertical)
        {
            var (vHalfW, vHalfH) = (halfH, halfW);
            spot = SearchClearSilkSpot(padPos, dirs, vHalfW, vHalfH, circles, segments, silkBoxes, bounds);
            flipped = true;
        }

        // When neither orientation finds a spot the label is silently dropped.
        if (spot is null)
        {
            return;
        }

        board.Texts.Add(new TorlaVo.Core.Model.PcbText
        {
            Value = value,
            AbsolutePosition = spot.Value,
            Layer = TorlaVo.Core.Model.Layers.LayerId.FSilkS,
            TextHeight = height,
            TextWidth = height,
            StrokeWidth = stroke,
            FpTextKind = TorlaVo.Core.Model.FpTextKind.User,
            Orientation = flipped ? new TorlaVo.Core.Geometry.Angle(90.0) : TorlaVo.Core.Geometry.Angle.Zero,
            HasExplicitOrientation = flipped,
        });
        // The stored box uses the extents actually searched, swapped back for a vertical label, so
        // later searches see its true footprint on the board.
        silkBoxes.Add(flipped ? (spot.Value, halfH, halfW) : (spot.Value, halfW, halfH));
    }

    /// <summary>
    /// Deterministic search for the nearest clear label spot over a fan of directions,
    /// small tilts and reach distances; earlier directions and smaller tilts are preferred.
    /// </summary>
    private static TorlaVo.Core.Geometry.Vector2L? SearchClearSilkSpot(
        TorlaVo.Core.Geometry.Vector2L padPos,
        (double x, double y)[] dirs,
        long halfW,
        long halfH,
        System.Collections.Generic.IReadOnlyList<(TorlaVo.Core.Geometry.Vector2L Center, long Radius)> circles,
        System.Collections.Generic.IReadOnlyList<(TorlaVo.Core.Geometry.Vector2L Start, TorlaVo.Core.Geometry.Vector2L End, long Stroke)> segments,
        System.Collections.Generic.IReadOnlyList<(TorlaVo.Core.Geometry.Vector2L Center, long HalfW, long HalfH)> silkBoxes,
        (long minX, long minY, long maxX, long maxY) bounds)
    {
        // For each direction and tilt only the first clear reach is scored, and the lowest cost
        // over all of them wins; ties keep the earliest found.
        TorlaVo.Core.Geometry.Vector2L? best = null;
        var bestCost = double.MaxValue;
        for (var i = 0; i < dirs.Length; i++)
        {
            foreach (var angleDeg in new[] { 0.0, 20.0, -20.0, 40.0, -40.0 })
            {
                var angle = angleDeg * Math.PI / 180.0;
                var cos = Math.Cos(angle);
                var sin = Math.Sin(angle);
                var dx = dirs[i].x * cos - dirs[i].y * sin;
                var dy = dirs[i].x * sin + dirs[i].y * cos;
                foreach (var dist in SilkLabelReaches())
                {
                    var p = new TorlaVo.Core.Geometry.Vector2L(padPos.X + (long)(dx * dist), padPos.Y + (long)(dy * dist));
                    // The whole label box must lie inside the outline bounds; touching an edge is
                    // allowed.
                    if (p.X - halfW < bounds.minX || p.X + halfW > bounds.maxX || p.Y - halfH < bounds.minY || p.Y + halfH > bounds.maxY)
                    {
                        continue;
                    }

                    if (SilkBoxHitsObstacle(p, halfW, halfH, circles, segments)
                        || SilkBoxViolatesExistingLabelSpacing(p, halfW, halfH, silkBoxes))
                    {
                        continue;
                    }

                    // Distance dominates the cost: a clear spot at reach 1_400_000 in the second
                    // direction at 20 degrees costs 1_400_000 + 1000 + 10_000 = 1_411_000 and
                    // beats the first direction at reach 1_650_000 with no tilt. Direction index
                    // and tilt only decide between spots at the same reach.
                    var cost = dist + (i * 1000.0) + (Math.Abs(angleDeg) * 500.0);
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        best = p;
                    }

                    // Stops walking outward along this tilted direction once a clear spot is
                    // found, since further reaches only cost more.
                    break;
                }
            }
        }

        return best;
    }

    /// <summary>True when a new silk label box is too close to any label box already placed.</summary>
    internal static bool SilkBoxViolatesExistingLabelSpacing(
        TorlaVo.Core.Geometry.Vector2L center,
        long halfW,
        long halfH,
        System.Collections.Generic.IReadOnlyList<(TorlaVo.Core.Geometry.Vector2L Center, long HalfW, long HalfH)> silkBoxes)
    {
        // Existing boxes are rebuilt from centre and half extents the same way as the candidate,
        // so the clearance test compares like with like; an empty list gives false.
        var candidate = SilkBox(center, halfW, halfH);
        return silkBoxes.Any(
            box => TorlaVo.Core.Rendering.PcbSilkTextSpacingGeometry.HasInsufficientClearance(
                TorlaVo.Core.Model.Layers.LayerId.FSilkS,
                candidate,
                TorlaVo.Core.Model.Layers.LayerId.FSilkS,
                SilkBox(box.Center, box.HalfW, box.HalfH)));
    }

    /// <summary>
    /// The box is given by its corner at the centre minus the half extents and a size of twice the
    /// half extents.
    /// </summary>
    private static TorlaVo.Core.Geometry.Box2L SilkBox(TorlaVo.Core.Geometry.Vector2L center, long halfW, long halfH)
        => new(new TorlaVo.Core.Geometry.Vector2L(center.X - halfW, center.Y - halfH), new TorlaVo.Core.Geometry.Vector2L(halfW * 2, halfH * 2));

    /// <summary>
    /// Reaches run from 1_400_000 to 3_900_000 in steps of 250_000, eleven values; 4_150_000 passes
    /// the upper limit.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<long> SilkLabelReaches()
    {
        for (var reach = 1_400_000L; reach <= 4_000_000L; reach += 250_000L)
        {
            yield return reach;
        }
    }

    /// <summary>
    /// The net name's prefix before its first underscore, used as a silk tag; names without one pass through whole.
    /// </summary>
    private static string ShortNetPurpose(string net)
    {
        // Null, empty or whitespace names give an empty tag, which makes the caller skip the pad.
        if (string.IsNullOrWhiteSpace(net))
        {
            return string.Empty;
        }

        var underscore = net.IndexOf('_', System.StringComparison.Ordinal);
        // "VBUS_IN" gives "VBUS"; "_GND" keeps its whole name because the underscore is at index
        // 0; "GND" passes through unchanged.
        return underscore > 0 ? net[..underscore] : net;
    }

    /// <summary>
    /// Floor-plan anchor (nm) of each block instance; unknown blocks share a default spot.
    /// </summary>
    private static (long x, long y) BlockAnchor(string blockInstance)
        => blockInstance switch
        {
            "LED1" => (9500000L, 12000000L),
            "LED2" => (19000000L, 12000000L),
            "LED3" => (28500000L, 12000000L),
            "LED4" => (38000000L, 12000000L),
            "BTN1" => (47500000L, 8500000L),
            "BTN2" => (44000000L, 34000000L),
            "BUZ1" => (30000000L, 17000000L),
            "RS4851" => (44000000L, 31000000L),
            "I2C1" => (30000000L, 35000000L),
            "RLY1" => (InsuranceGridPitchNm, 41000000L),
            "U_LDO" => (31000000L, 41000000L),
            "TP" => (31000000L, 46000000L),
            _ => (9000000L, 8000000L),
        };

    /// <summary>
    /// Grid search from the anchor for the nearest footprint-box slot that keeps <paramref name="marginNm"/>
    /// clearance from every occupied box and fits the layout's placement area. Deterministic; throws when no slot is left.
    /// </summary>
    private static (long x, long y) FindFreeSlot(
        long startX, long startY, long width, long height,
        System.Collections.Generic.List<(long l, long t, long r, long b)> occupied,
        BoardLayout layout, long marginNm = UserMarginNm) =>
        TryFindFreeSlot(startX, startY, width, height, occupied, layout, marginNm) ??
        throw new System.InvalidOperationException(
            $"No collision-free placement slot for a " +
            $"{width / 1e6:0.##}x{height / 1e6:0.##} mm " +
            $"footprint - the floor plan is out of room after {occupied.Count} parts at a " +
            $"{marginNm / 1e6:0.##} mm gap in a {layout.Width / 1e6:0.#}x{layout.Height / 1e6:0.#} mm " +
            "outline; give the board more area or relax the fixed placements.");

    private static (long x, long y)? TryFindFreeSlot(
        long startX, long startY, long width, long height,
        System.Collections.Generic.List<(long l, long t, long r, long b)> occupied,
        BoardLayout layout, long marginNm = UserMarginNm, SlotReservation reserve = default)
    {
        const long gridStep = 500_000; // 0.5 mm
        // The X range is inset by 9_000_000 on both sides; the Y range starts UserAreaTopNm below
        // the layout top and ends UserMarginNm above its bottom.
        var gridMinX = layout.MinX + 9_000_000;
        var gridMaxX = layout.MaxX - 9_000_000;
        var gridMinY = layout.MinY + UserAreaTopNm;
        var gridMaxY = layout.MaxY - UserMarginNm;

        // First try straight down from the anchor's column.
        var startFreeX = System.Math.Clamp(startX, gridMinX, System.Math.Max(gridMinX, gridMaxX - width));
        // The X is clamped into the grid, with the upper limit held at or above gridMinX so
        // Math.Clamp never gets a maximum below its minimum when the box is wider than the range.
        // The first fitting slot straight down this column is returned even if the full scan would
        // find one nearer the anchor.
        for (var startFreeY = System.Math.Max(startY, gridMinY); startFreeY + height <= gridMaxY; startFreeY += gridStep)
        {
            if (layout.ContainsPlacementBox(startFreeX, startFreeY, width, height)
                && !ReservedBoxCollides(startFreeX, startFreeY, width, height, reserve, occupied, marginNm))
            {
                return (startFreeX, startFreeY);
            }
        }

        (long x, long y)? best = null;
        var bestDist = long.MaxValue;
        // The fallback scans the whole grid row by row and keeps the slot with the smallest
        // squared distance to the unclamped anchor; with strict comparison, equal distances keep
        // the slot with smaller Y, then smaller X.
        for (var gy = gridMinY; gy + height <= gridMaxY; gy += gridStep)
        {
            for (var gx = gridMinX; gx + width <= gridMaxX; gx += gridStep)
            {
                if (!layout.ContainsPlacementBox(gx, gy, width, height)
                    || ReservedBoxCollides(gx, gy, width, height, reserve, occupied, marginNm))
                {
                    continue;
                }

                var dx = gx - startX;
                var dy = gy - startY;
                var dist = (dx * dx) + (dy * dy);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = (gx, gy);
                }
            }
        }

        // Null when no grid slot fits the placement area without colliding.
        return best;
    }
}
