using System.Security.Cryptography;
using System.Text;
using TorlaVo.AI.Ir.Synthesis.Mechanical;
using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Model;
using TorlaVo.Specification;

namespace TorlaVo.AI.Specification;

/// <summary>Projects a frozen specification's reviewed component positions into generation configuration.</summary>
internal static class SpecificationComponentPositionBinding
{
    /// <summary>
    /// Board placement and every later stage need the positioning review the preparation report
    /// shows: a recorded board outline and no position left stale by a changed part, footprint or outline.
    /// </summary>
    public static void RequireForStage(SpecificationSnapshot snapshot, WorkflowStage stage)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (stage < WorkflowStage.BoardPlacement) return;
        var review = SpecificationComponentPositionReview.Inspect(snapshot);
        if (review.NeedsReview)
            throw new InvalidOperationException("Before board generation: " + review.Status + " Freeze a new baseline after review.");
    }

    /// <summary>
    /// The saved positions become the fixed placements of the generation: the anchors of a
    /// mechanical contract whose outer contour (and cut-outs) is the board outline exactly as the
    /// specification mechanics draw it on Edge.Cuts, with the outline and footprint sources as its
    /// evidence. A snapshot without saved positions leaves the configuration untouched.
    /// </summary>
    public static void Apply(SpecificationSnapshot snapshot, DesignSpec configuration)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(configuration);
        var saved = SpecificationComponentPositions.Read(snapshot);
        if (saved is null || saved.Positions.Count == 0) return;
        // The positions must still match the current outline and part definitions.
        saved.ValidateEdit(snapshot);
        var setup = SpecificationBoardSetup.Read(snapshot)
            ?? throw new InvalidOperationException("Record the board outline before fixing component positions.");
        if (configuration.MechanicalContract is not null)
            throw new InvalidOperationException("The design configuration already carries a mechanical contract; fixed specification positions cannot be merged into it.");

        var outline = Id(saved.OutlineSource);
        var sources = new[] { saved.OutlineSource }.Concat(saved.Positions.Select(position => position.FootprintArtifact))
            .DistinctBy(source => source.RelativePath).OrderBy(source => source.RelativePath, StringComparer.Ordinal);
        var contours = Contours(setup.Outline);
        configuration.MechanicalContract = new MechanicalDesignContract
        {
            Units = MechanicalUnits.Millimetres,
            ProductMode = MechanicalProductMode.SingleBoard,
            Datum = new MechanicalDatum { Origin = new MechanicalPoint(), AxisConvention = MechanicalAxisConvention.XRightYDown, EvidenceIds = [outline] },
            Outline = [.. contours.Select((primitives, index) => new MechanicalOutlineContour
            {
                Id = index == 0 ? "board-outline" : $"board-cutout-{index}",
                Role = index == 0 ? MechanicalContourRole.Outer : MechanicalContourRole.Cutout,
                Primitives = primitives,
                EvidenceIds = [outline]
            })],
            Anchors = [.. saved.Positions.Select(position => new MechanicalAnchor
            {
                Reference = position.Reference,
                Position = Point(position.X, position.Y),
                RotationDegrees = (double)position.Rotation,
                Side = position.Side == "bottom" ? BoardSide.Back : BoardSide.Front,
                Role = string.IsNullOrWhiteSpace(position.Purpose) ? null : position.Purpose,
                EvidenceIds = [outline, Id(position.FootprintArtifact)]
            })],
            Evidence = [.. sources.Select(source => new MechanicalEvidence { Id = Id(source), Source = source.RelativePath, Sha256 = Digest(source) })]
        };
        // The contract must resolve as board generation will resolve it; a refused contract is not kept.
        try
        {
            SpecMechanicalIntentResolver.Resolve(configuration);
        }
        catch
        {
            configuration.MechanicalContract = null;
            throw;
        }

        // Ids come from a hash of the relative path, as the physical-stack binding names its sources.
        static string Id(ArtifactRef source) => "source-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(source.RelativePath)));
        static string Digest(ArtifactRef source) => source.ContentHash.ToString().Split(':')[^1];
    }

    /// <summary>
    /// The outline's closed loops, the outer one first: the rectangle's and polygon's edges and the
    /// circle as SpecificationMechanicalBoardCommand draws them; a contour outline's line, arc and
    /// circle edges grouped into loops by their shared ends (the loop spanning the largest box is the outer one).
    /// </summary>
    private static List<List<MechanicalOutlinePrimitive>> Contours(SpecificationBoardOutline outline)
    {
        switch (outline.Shape)
        {
            case "circle":
                var radius = outline.Width!.Value / 2m;
                return [[new MechanicalOutlinePrimitive { Kind = MechanicalPrimitiveKind.Circle, Start = Point(radius, radius), Center = Point(radius, radius), RadiusMm = (double)radius }]];
            case "contours":
                break;
            default:
                var points = SpecificationOutlineGeometry.Exterior(outline);
                return [[.. points.Select((point, index) => Line(point, points[(index + 1) % points.Count]))]];
        }

        var loops = new List<(List<MechanicalOutlinePrimitive> Edges, List<SpecificationBoardPoint> Points)>();
        foreach (var primitive in outline.Primitives!)
        {
            var points = primitive.Points;
            MechanicalOutlinePrimitive edge = primitive.Kind switch
            {
                "line" => Line(points[0], points[1]),
                "arc" => new MechanicalOutlinePrimitive { Kind = MechanicalPrimitiveKind.Arc, Start = Point(points[0]), Mid = Point(points[1]), End = Point(points[2]) },
                "circle" => new MechanicalOutlinePrimitive
                {
                    Kind = MechanicalPrimitiveKind.Circle, Start = Point(points[0]), Center = Point(points[0]),
                    RadiusMm = Math.Sqrt(Math.Pow((double)(points[1].X - points[0].X), 2) + Math.Pow((double)(points[1].Y - points[0].Y), 2))
                },
                _ => throw new InvalidOperationException($"Fixed component positions need a board outline of lines, arcs and circles; its {primitive.Kind} edge has no mechanical-contract form.")
            };
            // An edge joins every loop one of its ends touches; loops it bridges become one.
            SpecificationBoardPoint[] ends = primitive.Kind == "circle" ? [] : [points[0], points[^1]];
            var touched = loops.Where(loop => primitive.Kind != "circle" && loop.Points.Any(point => ends.Contains(point))).ToList();
            var joined = (Edges: new List<MechanicalOutlinePrimitive> { edge }, Points: new List<SpecificationBoardPoint>(ends));
            foreach (var loop in touched)
            {
                joined.Edges.InsertRange(0, loop.Edges);
                joined.Points.AddRange(loop.Points);
                loops.Remove(loop);
            }
            loops.Add(joined);
        }
        decimal Span(List<MechanicalOutlinePrimitive> edges)
        {
            var xs = edges.SelectMany(edge => new[] { edge.Start.X, (edge.End ?? edge.Start).X, (edge.Center?.X ?? edge.Start.X) + (edge.RadiusMm ?? 0), (edge.Center?.X ?? edge.Start.X) - (edge.RadiusMm ?? 0) }).ToArray();
            var ys = edges.SelectMany(edge => new[] { edge.Start.Y, (edge.End ?? edge.Start).Y, (edge.Center?.Y ?? edge.Start.Y) + (edge.RadiusMm ?? 0), (edge.Center?.Y ?? edge.Start.Y) - (edge.RadiusMm ?? 0) }).ToArray();
            return (decimal)((xs.Max() - xs.Min()) * (ys.Max() - ys.Min()));
        }
        return [.. loops.Select(loop => loop.Edges).OrderByDescending(Span)];
    }

    private static MechanicalOutlinePrimitive Line(SpecificationBoardPoint start, SpecificationBoardPoint end) =>
        new() { Kind = MechanicalPrimitiveKind.Line, Start = Point(start), End = Point(end) };

    private static MechanicalPoint Point(SpecificationBoardPoint point) => Point(point.X, point.Y);

    private static MechanicalPoint Point(decimal x, decimal y) => new() { X = (double)x, Y = (double)y };
}
