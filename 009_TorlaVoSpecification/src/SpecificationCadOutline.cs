using System.Globalization;
using System.Text;
using TorlaVo.Core.IO;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Specification;

/// <summary>The exterior boundary of a board and its internal cut-outs, in millimetres.</summary>
public sealed record SpecificationOutlineRegion(
    IReadOnlyList<SpecificationBoardPoint> Exterior,
    IReadOnlyList<IReadOnlyList<SpecificationBoardPoint>> Cutouts);

/// <summary>
/// The Edge.Cuts outline written in a retained KiCad board: every board and footprint edge as a
/// neutral primitive, and what prevents it from being adopted as a single-board outline.
/// </summary>
public sealed class SpecificationCadOutline
{
    private SpecificationCadOutline(IReadOnlyList<SpecificationBoardPrimitive> primitives, IReadOnlyList<string> issues)
    {
        Primitives = primitives;
        Issues = issues;
    }

    public IReadOnlyList<SpecificationBoardPrimitive> Primitives { get; }

    /// <summary>Unsupported edges or geometry faults; any one of them blocks adoption.</summary>
    public IReadOnlyList<string> Issues { get; }

    public bool CanUse => Issues.Count == 0 && Primitives.Count > 0;

    /// <summary>Reads the outline of a .kicad_pcb file from its exact bytes.</summary>
    public static SpecificationCadOutline Read(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var board = KicadPcbParser.Parse(new UTF8Encoding(false, true).GetString(bytes));
        var primitives = new List<SpecificationBoardPrimitive>();
        var issues = new List<string>();
        var edges = board.Shapes.Where(shape => shape.Layer == LayerId.EdgeCuts).Select(shape => (Shape: shape, Owner: (Footprint?)null))
            .Concat(board.Footprints.SelectMany(part => part.Graphics.OfType<Shape>()
                .Where(shape => shape.Layer == LayerId.EdgeCuts).Select(shape => (Shape: shape, Owner: (Footprint?)part))));
        foreach (var (shape, owner) in edges)
        {
            try
            {
                var primitive = SpecificationOutlineGeometry.FromShape(shape, owner);
                primitive.Validate();
                primitives.Add(primitive);
            }
            catch (Exception error) when (error is InvalidDataException or ArgumentException)
            {
                issues.Add(error.Message);
            }
        }
        if (primitives.Count == 0 && issues.Count == 0) issues.Add("The board has no written Edge.Cuts outline.");
        else if (issues.Count == 0)
        {
            try { SpecificationOutlineGeometry.Analyze(primitives); }
            catch (ArgumentException error) { issues.Add(error.Message); }
        }
        return new(primitives, issues.Distinct(StringComparer.Ordinal).ToArray());
    }

    /// <summary>The written outline as a contour definition that cites the board it was copied from.</summary>
    public SpecificationBoardOutline ToIntent(ArtifactRef source, IReadOnlyList<SpecificationMountingHole> holes, string notes)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (!CanUse) throw new InvalidOperationException("Review the written outline before adopting it.");
        return new SpecificationBoardOutline("torlavo.specification.board-outline.v2", "contours", null, null, [], holes, notes)
        {
            Primitives = Primitives,
            GeometrySource = source
        };
    }
}

/// <summary>One written edge of a retained outline, numbered in file order.</summary>
public sealed record SpecificationCadOutlineEdge(int Index, SpecificationBoardPrimitive Primitive)
{
    public string Label => $"Edge {(Index + 1).ToString(CultureInfo.InvariantCulture)} · {Primitive.Kind}";

    /// <summary>The edge kind and its original coordinates in millimetres.</summary>
    public string Details => Label + ": " + string.Join("; ", Primitive.Points.Select(point =>
        point.X.ToString("G29", CultureInfo.InvariantCulture) + ", " + point.Y.ToString("G29", CultureInfo.InvariantCulture))) + " mm";
}
