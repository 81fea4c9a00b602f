/*
 * Turns a design spec into a MechanicalIntentAnalysis of fixed placements, error texts and, for a
 * valid contract, a resolved contract. Analyze gathers every problem into one error list rather
 * than stopping at the first. The exceptions are a missing datum, which returns at once because
 * every later point is placed from its origin, and skipped features that lack an id or a required
 * value. Millimetre values become nanometres through Nm, contour primitives become Edge.Cuts
 * shapes through ToShape, and hole hardware is tested against the flattened outline and cutouts
 * with the Inside and Clear helpers. Only when no error was found is the contract hashed and
 * returned; Resolve wraps Analyze and throws with the whole list instead.
 */
using System.Globalization;
using System.Security.Cryptography;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Design.Serialization;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.IO;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Layout;

namespace TorlaVo.AI.Ir.Synthesis.Mechanical;

/// <summary>
/// Turns a design spec's exact mechanical contract into board geometry and fixed placements, or
/// says why it cannot. Feature coordinates are millimetres relative to the datum origin and become
/// board nanometres (datum plus feature). The contract is refused for an unknown schema, panel
/// mode, a datum or axis convention it cannot honour, a non-positive tolerance, a feature that
/// cites no known evidence, an outline without exactly one closed outer contour (or a cutout
/// outside it), unsafe hole or slot geometry, a keepout without a polygon, layers or prohibition,
/// duplicate ids or references, legacy board dimensions that contradict the outline, and height
/// regions (no authoritative component heights exist to check them against). The anchors become
/// the fixed placements. A spec without a contract resolves to no contract, its PLACE directives
/// giving the fixed placements.
/// </summary>
public static class SpecMechanicalIntentResolver
{
    /// <summary>
    /// Stroke of every generated Edge.Cuts shape: 100 000 nm, which is 0.1 mm.
    /// </summary>
    private const long EdgeStrokeWidthNm = 100_000;

    /// <summary>The analysis of <paramref name="spec"/>; throws <see cref="MechanicalIntentException"/> when it is invalid.</summary>
    public static MechanicalIntentAnalysis Resolve(DesignSpec spec)
    {
        // The exception carries the whole error list, so callers see every problem at once.
        var analysis = Analyze(spec);
        if (!analysis.IsValid) throw new MechanicalIntentException(analysis.Errors);
        return analysis;
    }

    public static MechanicalIntentAnalysis Analyze(DesignSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        // Every check below appends here and carries on, so one call reports all independent
        // problems.
        var errors = new List<string>();
        var contract = spec.MechanicalContract;
        if (contract is null)
        {
            // Without a contract, the spec's PLACE directives ("PLACE R1 6 5 90 top": reference, x and y in
            // millimetres, rotation in degrees, side) are the fixed placements, on the board's own frame.
            var placed = new List<FixedPlacement>();
            // A null description becomes empty, splits into no tokens and is skipped like any
            // non-PLACE requirement.
            foreach (var description in spec.AdditionalRequirements.Select(requirement => requirement.Description ?? ""))
            {
                // A null separator array splits on any whitespace, and RemoveEmptyEntries lets
                // tokens be separated by several spaces.
                var t = description.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0 || t[0] != "PLACE") continue;
                // Tokens 2 to 4 are x, y and rotation, parsed in the invariant culture; a token
                // that fails to parse becomes NaN and is caught by the finiteness check below.
                // Example: "PLACE R1 6 5 90 top" gives [6, 5, 90].
                double[] values = [.. t.Skip(2).Take(3).Select(text => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : double.NaN)];
                // The length test runs first and short-circuits, so t[5] is only read when there
                // are exactly six tokens; "PLACE", "top" and "bottom" are matched
                // case-sensitively.
                if (t.Length != 6 || values.Any(value => !double.IsFinite(value)) || t[5] is not ("top" or "bottom"))
                    errors.Add($"malformed PLACE directive '{description}'");
                else if (placed.Any(placement => placement.RefDes == t[1]))
                    errors.Add($"PLACE reference '{t[1]}' is used twice");
                else
                    placed.Add(new FixedPlacement(t[1], new Vector2L(Nm(values[0]), Nm(values[1])), values[2], t[5] == "top" ? BoardSide.Front : BoardSide.Back));
            }
            // With no contract the resolved contract is null; the dictionary cannot hit a
            // duplicate key because repeated references were refused above.
            return errors.Count > 0 ? Invalid(errors) : new MechanicalIntentAnalysis(placed, placed.ToDictionary(placement => placement.RefDes, StringComparer.Ordinal), errors, null!);
        }

        // The schema id and the version must both match the supported V1 pair.
        if (contract.SchemaId != MechanicalDesignContract.V1SchemaId || contract.SchemaVersion != MechanicalDesignContract.V1SchemaVersion)
            errors.Add($"unsupported schema '{contract.SchemaId}' version {contract.SchemaVersion}; expected {MechanicalDesignContract.V1SchemaId} version {MechanicalDesignContract.V1SchemaVersion}");
        if (contract.Units != MechanicalUnits.Millimetres) errors.Add("units must be millimetres");
        if (contract.ProductMode != MechanicalProductMode.SingleBoard) errors.Add("panel mode is not supported; describe a single board");
        var datum = contract.Datum;
        // Returns at once because every later point is placed relative to the datum origin.
        if (datum is null || string.IsNullOrWhiteSpace(datum.Id) || datum.Origin is null)
        {
            errors.Add("the datum needs an id and an origin");
            return Invalid(errors);
        }
        if (datum.AxisConvention != MechanicalAxisConvention.XRightYDown) errors.Add("the datum axis convention must be XRightYDown");
        // Written as !(x > 0) so NaN also fails; IsFinite adds the infinity case.
        if (!(contract.GeometryToleranceMm > 0) || !double.IsFinite(contract.GeometryToleranceMm))
            errors.Add("the geometry tolerance must be a positive number of millimetres");

        // Null evidence entries and null ids are dropped, and ids match by ordinal, case-sensitive
        // comparison.
        var evidence = (contract.Evidence ?? []).Select(item => item?.Id).OfType<string>().ToHashSet(StringComparer.Ordinal);
        // A missing list and an empty list give the same "cites no evidence" error.
        void CheckEvidence(string feature, List<string>? ids)
        {
            if (ids is null || ids.Count == 0) errors.Add($"{feature} cites no evidence");
            else foreach (var id in ids.Where(id => !evidence.Contains(id))) errors.Add($"{feature} cites unknown evidence '{id}'");
        }

        // The origin is the datum point in board nanometres; At adds each feature's offset to it.
        // Example: origin (10, 5) mm and feature (2, 3) mm give (12 000 000, 8 000 000) nm.
        var origin = Point(datum.Origin, Vector2L.Zero);
        Vector2L At(MechanicalPoint point) => Point(point, origin);

        // Outline: every contour must chain into one closed loop; exactly one is the outer edge.
        var contours = new List<ResolvedMechanicalContour>();
        foreach (var contour in contract.Outline ?? [])
        {
            string name = $"outline contour '{contour?.Id}'";
            // A contour without an id is skipped whole, so none of its primitives are checked.
            if (contour is null || string.IsNullOrWhiteSpace(contour.Id)) { errors.Add("an outline contour needs an id"); continue; }
            CheckEvidence(name, contour.EvidenceIds);
            var shapes = new List<Shape>();
            foreach (var primitive in contour.Primitives ?? [])
            {
                // A bad primitive is reported and left out, while the contour's other primitives
                // are still collected.
                var shape = ToShape(primitive, At, out var problem);
                if (shape is null) errors.Add($"{name}: {problem}");
                else shapes.Add(shape);
            }
            if (shapes.Count == 0) { errors.Add($"{name} has no edges"); continue; }
            var resolvedContour = new ResolvedMechanicalContour(contour.Role, shapes);
            // FlattenedPoints is empty when the shapes do not chain into a loop, so fewer than
            // three points means there is no usable polygon; the contour is still kept and counted
            // by role.
            if (resolvedContour.FlattenedPoints.Count < 3) errors.Add($"{name} is open or ambiguous: its edges do not close one loop");
            contours.Add(resolvedContour);
        }
        var outers = contours.Where(contour => contour.Role == MechanicalContourRole.Outer).ToList();
        if (outers.Count != 1) errors.Add($"the outline needs exactly one outer contour, found {outers.Count}");
        // With no single outer contour, outer stays empty, and every later test that needs it
        // (cutout containment, legacy size, material) is skipped because the error is already
        // recorded.
        var outer = outers.Count == 1 ? outers[0].FlattenedPoints : [];
        var cutouts = contours.Where(contour => contour.Role == MechanicalContourRole.Cutout).Select(contour => contour.FlattenedPoints).ToList();
        // Only the cutout's flattened vertices are tested with the even-odd rule against the outer
        // polygon.
        foreach (var cutout in cutouts.Where(cutout => cutout.Count >= 3 && outer.Count >= 3 && !cutout.All(point => Inside(outer, point))))
            errors.Add("a cutout contour does not lie inside the outer contour");

        long tolerance = Nm(contract.GeometryToleranceMm);
        // The test runs when either legacy dimension is positive and then compares both. Example:
        // a 50 × 30 mm outline and a spec of 50 × 0 mm differ by 30 mm in height, more than any
        // small tolerance, so an error is added.
        if (outer.Count >= 3 && (spec.BoardWidthMm > 0 || spec.BoardHeightMm > 0))
        {
            long width = outer.Max(point => point.X) - outer.Min(point => point.X);
            long height = outer.Max(point => point.Y) - outer.Min(point => point.Y);
            if (Math.Abs(Nm(spec.BoardWidthMm) - width) > tolerance || Math.Abs(Nm(spec.BoardHeightMm) - height) > tolerance)
                errors.Add($"legacy board dimensions {spec.BoardWidthMm} x {spec.BoardHeightMm} mm contradict the outline's {width / 1e6:0.###} x {height / 1e6:0.###} mm");
        }
        // A point is on material when it is inside the outer polygon and at least radius from each
        // outer edge, and also outside each usable cutout and at least radius from its edges;
        // cutouts with fewer than three points are ignored.
        bool OnMaterial(Vector2L point, long radius) => outer.Count >= 3 && Inside(outer, point) && Clear(outer, point, radius)
            && cutouts.All(cutout => cutout.Count < 3 || !Inside(cutout, point) && Clear(cutout, point, radius));

        var references = new HashSet<string>(StringComparer.Ordinal);
        var anchors = new List<FixedPlacement>();
        // Anchors and holes share one reference set, and anchors are read first, so a hole that
        // reuses an anchor's reference is the one reported.
        foreach (var anchor in contract.Anchors ?? [])
        {
            if (anchor is null || string.IsNullOrWhiteSpace(anchor.Reference) || anchor.Position is null) { errors.Add("an anchor needs a reference and a position"); continue; }
            CheckEvidence($"anchor '{anchor.Reference}'", anchor.EvidenceIds);
            if (!references.Add(anchor.Reference)) errors.Add($"anchor reference '{anchor.Reference}' is used twice");
            // The pattern rejects every side value except Front and Back.
            if (anchor.Side is not (BoardSide.Front or BoardSide.Back)) errors.Add($"anchor '{anchor.Reference}' needs the front or back side");
            if (!double.IsFinite(anchor.RotationDegrees)) errors.Add($"anchor '{anchor.Reference}' rotation is not a number");
            // The anchor is added even after failed checks; the final error check discards the
            // whole result.
            anchors.Add(new FixedPlacement(anchor.Reference, At(anchor.Position), anchor.RotationDegrees, anchor.Side));
        }

        var holeIds = new HashSet<string>(StringComparer.Ordinal);
        var holes = new List<ResolvedMechanicalHole>();
        foreach (var hole in contract.Holes ?? [])
        {
            if (hole is null || string.IsNullOrWhiteSpace(hole.Id) || string.IsNullOrWhiteSpace(hole.Reference) || hole.Center is null)
            { errors.Add("a hole needs an id, a reference and a centre"); continue; }
            string name = $"hole '{hole.Id}'";
            CheckEvidence(name, hole.EvidenceIds);
            if (!holeIds.Add(hole.Id)) errors.Add($"{name} id is used twice");
            if (!references.Add(hole.Reference)) errors.Add($"{name} reference '{hole.Reference}' is used twice");
            // !(x > 0) also rejects a NaN diameter.
            if (!(hole.DiameterMm > 0)) errors.Add($"{name} needs a positive drill diameter");
            // A null slot length makes the comparison false, so a slot without a length is refused
            // here too.
            if (hole.Shape == MechanicalHoleShape.Slot && !(hole.SlotLengthMm > hole.DiameterMm)) errors.Add($"{name} is a slot whose length does not exceed its width");
            if (hole.Shape == MechanicalHoleShape.Circle && hole.SlotLengthMm is not null) errors.Add($"{name} is round but states a slot length");
            if (hole.PadDiameterMm is { } pad && !(pad > hole.DiameterMm)) errors.Add($"{name} land diameter does not exceed its drill");
            if (hole.Plating == MechanicalHolePlating.Plated && (hole.PadDiameterMm is null || string.IsNullOrWhiteSpace(hole.NetName)))
                errors.Add($"{name} is plated but lacks a land diameter or a net");
            if (hole.Plating == MechanicalHolePlating.NonPlated && hole.NetName is not null) errors.Add($"{name} is unplated but names a net");
            // Envelope = larger of drill and land, plus the slot's extra length. Example: a slot 2
            // mm wide and 5 mm long with a 3 mm land gives max(2, 3) + 3 = 6 mm, so the head must
            // be at least 6 mm.
            double envelope = Math.Max(hole.DiameterMm, hole.PadDiameterMm ?? 0) + (hole.SlotLengthMm is { } length ? length - hole.DiameterMm : 0);
            if (!(hole.HeadDiameterMm >= envelope)) errors.Add($"{name} fastener head diameter is smaller than the hole it covers");
            var center = At(hole.Center);
            // The head is tested as a circle of half its diameter, in nanometres with integer
            // halving, around the centre; the hole's rotation is not used in this test.
            if (!OnMaterial(center, Nm(hole.HeadDiameterMm) / 2)) errors.Add($"{name} hardware envelope does not lie wholly on the board");
            holes.Add(new ResolvedMechanicalHole(hole.Id, hole.Reference, center, hole.Shape, Nm(hole.DiameterMm),
                hole.SlotLengthMm is { } slot ? Nm(slot) : null, hole.PadDiameterMm is { } land ? Nm(land) : null, Nm(hole.HeadDiameterMm),
                hole.Plating, hole.NetName, new Angle(hole.RotationDegrees)));
        }

        var keepoutIds = new HashSet<string>(StringComparer.Ordinal);
        var keepouts = new List<ResolvedMechanicalKeepout>();
        foreach (var keepout in contract.Keepouts ?? [])
        {
            if (keepout is null || string.IsNullOrWhiteSpace(keepout.Id)) { errors.Add("a keepout needs an id"); continue; }
            string name = $"keepout '{keepout.Id}'";
            CheckEvidence(name, keepout.EvidenceIds);
            if (!keepoutIds.Add(keepout.Id)) errors.Add($"{name} id is used twice");
            // A keepout with a missing or short polygon, or one with a null point, is skipped
            // entirely, so its layers and flags are not checked.
            if (keepout.Polygon is null || keepout.Polygon.Count < 3 || keepout.Polygon.Any(point => point is null)) { errors.Add($"{name} needs a polygon of at least three points"); continue; }
            var layers = LayerSet.Empty;
            foreach (var layerName in keepout.Layers ?? [])
            {
                // Known layer names are added to the set; each unknown name is reported and left
                // out.
                if (LayerNameMap.TryGetLayerId(layerName, out var layer)) layers = layers.With(layer);
                else errors.Add($"{name} names unknown layer '{layerName}'");
            }
            if (layers.IsEmpty) errors.Add($"{name} applies to no layer");
            if (!(keepout.NoFootprints || keepout.NoTracks || keepout.NoVias || keepout.NoPads || keepout.NoCopperPour)) errors.Add($"{name} forbids nothing");
            // Keepout points are offset from the datum like every other feature; they are not
            // tested against the outline.
            keepouts.Add(new ResolvedMechanicalKeepout(keepout.Id, keepout.Polygon.Select(At).ToArray(), layers,
                keepout.NoTracks, keepout.NoVias, keepout.NoPads, keepout.NoCopperPour, keepout.NoFootprints));
        }
        // Any height region at all makes the contract invalid.
        foreach (var region in contract.HeightRegions ?? [])
            errors.Add($"height region '{region?.Id}' cannot be honoured: no authoritative component heights are available");

        if (errors.Count > 0) return Invalid(errors);
        var resolved = new ResolvedMechanicalContract(
            Convert.ToHexString(SHA256.HashData(CanonicalDesignJson.SerializeToUtf8Bytes(contract))).ToLowerInvariant(),
            datum.Id, origin, datum.UseForFabricationOutputs, datum.UseForGrid, tolerance,
            contours, anchors, holes, keepouts);
        // Only anchors become fixed placements; holes travel in the resolved contract.
        return new MechanicalIntentAnalysis(anchors,
            anchors.ToDictionary(anchor => anchor.RefDes, StringComparer.Ordinal), errors, resolved);
    }

    private static MechanicalIntentAnalysis Invalid(List<string> errors)
        => new([], new Dictionary<string, FixedPlacement>(StringComparer.Ordinal), errors, null!);

    private static Shape? ToShape(MechanicalOutlinePrimitive? primitive, Func<MechanicalPoint, Vector2L> at, out string problem)
    {
        // Left empty on success; each failing branch overwrites it before returning null.
        problem = "";
        var shape = new Shape { Layer = LayerId.EdgeCuts, StrokeWidth = EdgeStrokeWidthNm };
        // A null primitive or a kind whose required points are missing falls through the when
        // guards to the default branch.
        switch (primitive?.Kind)
        {
            case MechanicalPrimitiveKind.Line when primitive.Start is not null && primitive.End is not null:
                shape.ShapeType = ShapeType.Line;
                shape.AbsoluteStart = at(primitive.Start);
                shape.AbsoluteEnd = at(primitive.End);
                // Equality is exact on rounded nanometres, so endpoints less than half a nanometre
                // apart count as the same point.
                if (shape.AbsoluteStart == shape.AbsoluteEnd) { problem = "a line has zero length"; return null; }
                return shape;
            case MechanicalPrimitiveKind.Arc when primitive.Start is not null && primitive.Mid is not null && primitive.End is not null:
                shape.ShapeType = ShapeType.Arc;
                shape.AbsoluteStart = at(primitive.Start);
                shape.AbsoluteMid = at(primitive.Mid);
                shape.AbsoluteEnd = at(primitive.End);
                var (s, m, e) = (shape.AbsoluteStart, shape.AbsoluteMid, shape.AbsoluteEnd);
                // The cross product of (mid − start) and (end − start) is computed in Int128
                // because products of nanometre differences can overflow long; zero means the
                // points are collinear, which also catches repeated points.
                if ((Int128)(m.X - s.X) * (e.Y - s.Y) - (Int128)(m.Y - s.Y) * (e.X - s.X) == 0)
                { problem = "an arc's three points are collinear"; return null; }
                return shape;
            // A null radius compares false, so a circle without a radius reaches the default
            // branch.
            case MechanicalPrimitiveKind.Circle when primitive.Center is not null && primitive.RadiusMm > 0:
                long radius = Nm(primitive.RadiusMm!.Value);
                shape.ShapeType = ShapeType.Circle;
                shape.AbsoluteCenter = at(primitive.Center);
                // The end point is placed one radius to the right (+X) of the centre.
                shape.AbsoluteEnd = new Vector2L(shape.AbsoluteCenter.X + radius, shape.AbsoluteCenter.Y);
                shape.Radius = radius;
                return shape;
            default:
                problem = $"a {primitive?.Kind.ToString() ?? "missing"} edge lacks the points it needs";
                return null;
        }
    }

    private static Vector2L Point(MechanicalPoint point, Vector2L origin) => new(origin.X + Nm(point.X), origin.Y + Nm(point.Y));

    /// <summary>
    /// Rounds to whole nanometres with halves away from zero, so +0.5 nm becomes +1 and −0.5 nm
    /// becomes −1.
    /// </summary>
    private static long Nm(double millimetres) => (long)Math.Round(millimetres * 1_000_000d, MidpointRounding.AwayFromZero);

    private static bool Inside(IReadOnlyList<Vector2L> polygon, Vector2L point)
    {
        // Even-odd ray test towards +X; a point lying exactly on an edge may come out either way.
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            if ((polygon[i].Y > point.Y) != (polygon[j].Y > point.Y)
                && point.X < (double)(polygon[j].X - polygon[i].X) * (point.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) + polygon[i].X)
                inside = !inside;
        return inside;
    }

    /// <summary>True when no edge of the polygon comes within <paramref name="radius"/> of the point.</summary>
    private static bool Clear(IReadOnlyList<Vector2L> polygon, Vector2L point, long radius)
    {
        // The modulo joins the last vertex back to the first; the comparison is strict, so a
        // distance exactly equal to the radius counts as clear, and a zero radius always passes.
        for (int i = 0; i < polygon.Count; i++)
            if (SegmentGeometry.SquaredPointToSegmentDistance(point, polygon[i], polygon[(i + 1) % polygon.Count]) < (double)radius * radius)
                return false;
        return true;
    }
}
