/*
 * An undoable edit that writes a validated specification's outline, mounting holes and finished
 * thickness onto a board. The first Execute builds the edge shapes and hole footprints and caches
 * them. Every Execute adds those cached objects to the board and records the prior thickness. Undo
 * removes the same objects and restores that thickness, so Execute and Undo are meant to
 * alternate.
 */
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;
using TorlaVo.Specification;

namespace TorlaVo.AI.Services.Workflow;

/// <summary>
/// Writes a frozen specification's mechanics onto a board as one undoable edit: the outline on
/// Edge.Cuts (a rectangle or circle anchored at the origin, the polygon's vertices, or the contour
/// primitives as authored), one unplated round hole per mounting hole, and the finished thickness.
/// Millimetres become nanometres by truncation, as the specification's own evaluator compares them.
/// </summary>
public sealed class SpecificationMechanicalBoardCommand : IEditCommand
{
    /// <summary>
    /// 100,000 nm is a 0.1 mm outline stroke.
    /// </summary>
    private const long EdgeStrokeWidthNm = 100_000;
    private readonly Board _board;
    private readonly SpecificationBoardSetup _mechanics;
    /// <summary>
    /// The edges and holes are built once and reused, so a redo adds the very objects that Undo
    /// removed.
    /// </summary>
    private readonly List<Shape> _edges = [];
    private readonly List<Footprint> _holes = [];
    /// <summary>
    /// Null before the first Execute and also when the board had no thickness; Undo writes the
    /// value back unchanged.
    /// </summary>
    private long? _previousThickness;

    public SpecificationMechanicalBoardCommand(Board board, SpecificationBoardSetup mechanics)
    {
        _board = board ?? throw new ArgumentNullException(nameof(board));
        _mechanics = mechanics ?? throw new ArgumentNullException(nameof(mechanics));
        // Validation runs in the constructor, so bad mechanics fail before any edit is made.
        _mechanics.Validate();
    }

    public string Description => "Apply specification board mechanics";

    /// <summary>The outline's exterior boundary in board nanometres, the area footprints are placed inside.</summary>
    public static IReadOnlyList<(long X, long Y)> PlacementBoundary(SpecificationBoardOutline outline)
        => SpecificationOutlineGeometry.Exterior(outline).Select(point => (Nm(point.X), Nm(point.Y))).ToArray();

    public void Execute()
    {
        // Shapes are built lazily on the first Execute and reused on later ones.
        if (_edges.Count == 0) Build();
        // Each item also goes into FileOrderedItems, and Undo removes it from both lists.
        foreach (var edge in _edges) { _board.Shapes.Add(edge); _board.FileOrderedItems.Add(edge); }
        foreach (var hole in _holes) { _board.Footprints.Add(hole); _board.FileOrderedItems.Add(hole); }
        _previousThickness = _board.Stackup.BoardThickness;
        // The thickness changes only when the specification gives one; otherwise the board keeps
        // its value.
        if (_mechanics.Stackup.ThicknessMm is { } thickness) _board.Stackup.BoardThickness = Nm(thickness);
    }

    public void Undo()
    {
        foreach (var edge in _edges) { _board.Shapes.Remove(edge); _board.FileOrderedItems.Remove(edge); }
        foreach (var hole in _holes) { _board.Footprints.Remove(hole); _board.FileOrderedItems.Remove(hole); }
        _board.Stackup.BoardThickness = _previousThickness;
    }

    private void Build()
    {
        var outline = _mechanics.Outline;
        switch (outline.Shape)
        {
            case "contours":
                // Contour primitives are converted as authored; their layer and stroke are
                // overwritten below.
                _edges.AddRange(outline.Primitives!.Select(primitive => primitive.ToShape()));
                break;
            case "circle":
                // Width is the diameter, and the circle sits with its bounding box at the origin.
                // For example, 30 mm gives radius 15,000,000 nm, centre (15e6, 15e6) and end point
                // (30e6, 15e6) on the rim.
                long radius = Nm(outline.Width!.Value) / 2;
                _edges.Add(new Shape
                {
                    ShapeType = ShapeType.Circle, AbsoluteCenter = new Vector2L(radius, radius),
                    AbsoluteEnd = new Vector2L(2 * radius, radius), Radius = radius,
                });
                break;
            default:
                // Consecutive exterior points are joined and the last point closes back to the
                // first, so four rectangle corners give four lines.
                var points = PlacementBoundary(outline);
                for (int index = 0; index < points.Count; index++)
                {
                    var (a, b) = (points[index], points[(index + 1) % points.Count]);
                    _edges.Add(new Shape { ShapeType = ShapeType.Line, AbsoluteStart = new Vector2L(a.X, a.Y), AbsoluteEnd = new Vector2L(b.X, b.Y) });
                }
                break;
        }
        // Every edge, contour primitives included, ends up on Edge.Cuts with the same stroke
        // width.
        foreach (var edge in _edges)
        {
            edge.Layer = LayerId.EdgeCuts;
            edge.StrokeWidth = EdgeStrokeWidthNm;
        }

        var used = _board.Footprints.Select(footprint => footprint.Reference).ToHashSet(StringComparer.Ordinal);
        int number = 0;
        foreach (var hole in outline.Holes)
        {
            string reference;
            // Numbering skips references already taken: with MH1 on the board, the first hole
            // becomes MH2. Each new name joins the set, so two holes never share one.
            do reference = $"MH{++number}"; while (!used.Add(reference));
            _holes.Add(MountingHole(reference, new Vector2L(Nm(hole.X), Nm(hole.Y)), Nm(hole.Diameter)));
        }
    }

    /// <summary>
    /// Builds a locked, board-only through-hole footprint, excluded from BOM and position files. It
    /// has one unnumbered NPTH pad whose drill and front copper circle both equal the diameter,
    /// spanning all copper and both mask layers.
    /// </summary>
    private static Footprint MountingHole(string reference, Vector2L center, long diameter)
    {
        var footprint = new Footprint
        {
            Reference = reference, Value = "MountingHole", LibraryId = "MountingHole:MountingHole_Specification",
            Position = center, Side = BoardSide.Front, IsPlaced = true, IsLocked = true, IsThroughHole = true,
            IsBoardOnly = true, ExcludeFromBom = true, ExcludeFromPosFiles = true,
        };
        var pad = new Pad
        {
            Number = string.Empty, AbsolutePosition = center, Attribute = PadMountType.Npth, Layer = LayerId.FCu, IsLocked = true,
            Padstack =
            {
                Drill = new DrillProps { Shape = PadDrillShape.Circle, Size = new Vector2L(diameter, diameter) },
                Layers = LayerSet.AllCopperLayers.Union(LayerSet.Of(LayerId.FMask, LayerId.BMask)),
            },
            OriginalLayerStrings = { "*.Cu", "*.Mask" },
        };
        pad.Padstack.CopperLayers[LayerId.FCu] = new CopperLayerProps
        {
            Shape = new ShapeProps { Shape = PadShape.Circle, Size = new Vector2L(diameter, diameter) },
        };
        footprint.Pads.Add(pad);
        return footprint;
    }

    /// <summary>
    /// Truncates toward zero: 1.2345678 mm becomes 1,234,567 nm.
    /// </summary>
    private static long Nm(decimal millimetres) => (long)(millimetres * 1_000_000m);
}
