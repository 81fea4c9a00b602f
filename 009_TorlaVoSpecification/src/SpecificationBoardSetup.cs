using System.Globalization;
using System.Text;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// The authored mechanical definition of a board: its outline and its stackup, each saved as one
/// canonical JSON artifact that the physical plan's board setup cites.
/// </summary>
public sealed record SpecificationBoardSetup(SpecificationBoardOutline Outline, SpecificationBoardStackup Stackup)
{
    /// <summary>
    /// The definition a snapshot's board setup cites, or null while the outline or stackup is still
    /// an undecided placeholder written by the starter.
    /// </summary>
    public static SpecificationBoardSetup? Read(SpecificationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var setup = snapshot.Root.PhysicalDesignPlan.BoardSetup;
        var files = snapshot.ExportFiles();
        var outline = Load<SpecificationBoardOutline>(files, setup.Outline);
        var stackup = Load<SpecificationBoardStackup>(files, setup.Stackup);
        return outline?.Schema?.StartsWith(SpecificationBoardOutline.SchemaPrefix, StringComparison.Ordinal) == true &&
            stackup?.Schema?.StartsWith(SpecificationBoardStackup.SchemaPrefix, StringComparison.Ordinal) == true
            ? new SpecificationBoardSetup(outline, stackup)
            : null;
    }

    /// <summary>Checks the outline, its holes and the stackup; throws ArgumentException on the first fault.</summary>
    public void Validate()
    {
        if (Outline is null || Stackup is null) throw new ArgumentException("A mechanical definition needs an outline and a stackup.");
        Outline.Validate();
        Stackup.Validate();
    }

    /// <summary>
    /// The KiCad copper layer names of a stack, front to back. For example, 4 gives F.Cu, In1.Cu,
    /// In2.Cu, B.Cu and 1 gives F.Cu alone.
    /// </summary>
    public static IEnumerable<string> LayerKeys(int count)
    {
        if (count < 1 || count > 32 || count > 1 && count % 2 != 0)
            throw new ArgumentException("Use 1 or an even copper-layer count from 2 to 32.", nameof(count));
        yield return "F.Cu";
        for (var index = 1; index < count - 1; index++) yield return $"In{index.ToString(CultureInfo.InvariantCulture)}.Cu";
        if (count > 1) yield return "B.Cu";
    }

    /// <summary>
    /// The board layers of the physical plan for an edited stackup: one per copper layer, keeping the
    /// kind and extension data of a prior layer with the same key. Copper thickness comes from the
    /// physical stack row on that layer; a plane role makes a new layer a power layer. An undecided
    /// copper count keeps no copper layers.
    /// </summary>
    public static PhysicalLayer[] ProjectLayers(SpecificationBoardStackup stackup, IReadOnlyList<PhysicalLayer> prior)
    {
        ArgumentNullException.ThrowIfNull(stackup);
        ArgumentNullException.ThrowIfNull(prior);
        if (stackup.CopperLayerCount is not { } count) return [];
        return LayerKeys(count).Select(key =>
        {
            var row = stackup.Physical?.Layers.FirstOrDefault(layer => layer.Kind == "Copper" && layer.BoardLayer == key);
            var thickness = row?.ThicknessMm is { } value ? new DesignQuantity("length", "mm", value, provenance: row.Sources) : null;
            var old = prior.FirstOrDefault(layer => layer.Key == key);
            var kind = old?.Kind ?? (row?.CopperRole is "Ground" or "Power" ? "power" : "signal");
            return new PhysicalLayer(key, kind, thickness ?? old?.Thickness, old?.ExtensionData);
        }).ToArray();
    }

    private static T? Load<T>(IReadOnlyDictionary<string, byte[]> files, ArtifactRef artifact) where T : class
    {
        if (!files.TryGetValue(artifact.RelativePath, out var bytes) || ArtifactHash.Compute(bytes) != artifact.ContentHash)
            throw new InvalidDataException("The board definition is missing or altered.");
        return CanonicalDesignJson.Deserialize<T>(new UTF8Encoding(false, true).GetString(bytes));
    }
}

/// <summary>
/// The board outline in millimetres: a rectangle (width and height), a circle (width is the
/// diameter), a polygon of vertices, or closed contours of edge primitives; with mounting holes.
/// </summary>
public sealed record SpecificationBoardOutline(
    string Schema,
    string Shape,
    decimal? Width,
    decimal? Height,
    IReadOnlyList<SpecificationBoardPoint> Points,
    IReadOnlyList<SpecificationMountingHole> Holes,
    string Notes)
{
    internal const string SchemaPrefix = "torlavo.specification.board-outline.";

    /// <summary>Extra width allowed for the approximation of curved edges when holes are tested.</summary>
    internal const decimal CurveError = 0.05m;

    /// <summary>Edge primitives of a contour outline; null for the other shapes.</summary>
    public IReadOnlyList<SpecificationBoardPrimitive>? Primitives { get; init; }

    /// <summary>The retained CAD file the contours were copied from, if any.</summary>
    public ArtifactRef? GeometrySource { get; init; }

    /// <summary>Checks the shape's dimensions and that every hole lies wholly on the board.</summary>
    public void Validate()
    {
        var contours = Shape == "contours";
        if (Schema != SchemaPrefix + (contours ? "v2" : "v1"))
            throw new ArgumentException("Unsupported board outline schema.");
        if (Notes is null || Notes.Length > 4000) throw new ArgumentException("Outline notes must contain at most 4000 characters.");
        switch (Shape)
        {
            case "rectangle":
                if (Width is not > 0 || Height is not > 0 || Width > 10_000m || Height > 10_000m)
                    throw new ArgumentException("A rectangular board needs a positive width and height up to 10 m.");
                break;
            case "circle":
                if (Width is not > 0 || Width > 10_000m || Height is not null)
                    throw new ArgumentException("A circular board needs a positive diameter up to 10 m.");
                break;
            case "polygon":
                if (Points is null || Points.Count is < 3 or > 128 || Points.Any(point => point is null || Math.Abs(point.X) > 10_000m || Math.Abs(point.Y) > 10_000m))
                    throw new ArgumentException("A polygon board needs 3 to 128 vertices within 10 m of the origin.");
                break;
            case "contours":
                if (Primitives is null) throw new ArgumentException("A contour board needs its edges.");
                foreach (var primitive in Primitives) primitive?.Validate();
                break;
            default:
                throw new ArgumentException("Use a rectangle, circle, polygon or contours outline.");
        }
        if (!contours && (Primitives is not null || GeometrySource is not null))
            throw new ArgumentException("Only a contour outline carries edges or a copied CAD source.");
        if (Holes is null || Holes.Count > 64) throw new ArgumentException("A board supports up to 64 mounting holes.");
        var region = contours
            ? SpecificationOutlineGeometry.Analyze(Primitives!)
            : new SpecificationOutlineRegion(SpecificationOutlineGeometry.Exterior(this), []);
        foreach (var hole in Holes)
        {
            if (hole is null || hole.Diameter <= 0 || hole.Diameter > 1_000m)
                throw new ArgumentException("Each mounting hole needs a positive diameter.");
            if (!SpecificationOutlineGeometry.ContainsHole(region, hole, Shape is "circle" or "contours" ? CurveError : 0m))
                throw new ArgumentException($"The hole at {hole.X.ToString(CultureInfo.InvariantCulture)}, {hole.Y.ToString(CultureInfo.InvariantCulture)} mm does not lie wholly inside the board.");
        }
    }
}

/// <summary>A mounting hole: centre and drill diameter in millimetres.</summary>
public sealed record SpecificationMountingHole(decimal X, decimal Y, decimal Diameter);

/// <summary>
/// The board stackup: copper-layer count and finished thickness (either may stay undecided),
/// material wording and notes, and optionally the detailed physical stack.
/// </summary>
public sealed record SpecificationBoardStackup(
    string Schema,
    int? CopperLayerCount,
    decimal? ThicknessMm,
    string Material,
    string Notes)
{
    internal const string SchemaPrefix = "torlavo.specification.board-stackup.";

    /// <summary>The detailed front-to-back physical stack, when one was authored.</summary>
    public SpecificationPhysicalStackup? Physical { get; init; }

    /// <summary>Checks the counts and wording and the physical stack; throws ArgumentException on the first fault.</summary>
    public void Validate()
    {
        if (Schema != SchemaPrefix + (Physical is null ? "v1" : "v2")) throw new ArgumentException("Unsupported board stackup schema.");
        if (CopperLayerCount is { } count && (count < 1 || count > 32 || count > 1 && count % 2 != 0))
            throw new ArgumentException("Use 1 or an even copper-layer count from 2 to 32.");
        if (ThicknessMm is { } thickness && (thickness <= 0 || thickness > 10m))
            throw new ArgumentException("The finished board thickness must be positive and at most 10 mm.");
        if (Material is null || Material.Length > 200) throw new ArgumentException("The material must contain at most 200 characters.");
        if (Notes is null || Notes.Length > 4000) throw new ArgumentException("Stackup notes must contain at most 4000 characters.");
        Physical?.Validate();
    }
}
