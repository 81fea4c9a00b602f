using TorlaVo.AI.Models.Workflow;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.AI.Ir.Synthesis.Mechanical;

/// <summary>One validated contour of the board outline (outer or cutout) as its Edge.Cuts primitives.</summary>
public sealed record ResolvedMechanicalContour(MechanicalContourRole Role, IReadOnlyList<Shape> Shapes)
{
    /// <summary>The contour's primitives chained into one closed polygon (curves cut into short chords); empty when they do not close.</summary>
    public IReadOnlyList<Vector2L> FlattenedPoints =>
        BoardOutlineService.AnalyzeContours(Shapes, []).ValidatedContours.FirstOrDefault()?.Select(point => new Vector2L(point.X, point.Y)).ToArray() ?? [];
}

/// <summary>
/// One validated mechanical hole, in board units: its id and generated footprint reference, centre,
/// drill diameter (and slot length for a slot), the land diameter when it differs from the drill,
/// the fastener head's envelope diameter, plating and the net a plated hole joins, and rotation.
/// </summary>
public sealed record ResolvedMechanicalHole(
    string Id,
    string Reference,
    Vector2L Center,
    MechanicalHoleShape Shape,
    long Diameter,
    long? SlotLength,
    long? PadDiameter,
    long HeadDiameter,
    MechanicalHolePlating Plating,
    string? NetName,
    Angle Rotation);

/// <summary>One validated keepout: a polygon on a layer set, with what it keeps out.</summary>
public sealed record ResolvedMechanicalKeepout(
    string Id,
    IReadOnlyList<Vector2L> Polygon,
    LayerSet Layers,
    bool NoTracks,
    bool NoVias,
    bool NoPads,
    bool NoCopperPour,
    bool NoFootprints);
