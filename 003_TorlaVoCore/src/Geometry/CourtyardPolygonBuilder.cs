using Clipper2Lib;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;

namespace TorlaVo.Core.Geometry;

/// <summary>
/// A footprint's courtyard on one layer (F.CrtYd or B.CrtYd) as closed contours in board
/// nanometres: its drawings on that layer chained end to end like the board outline.
/// </summary>
public static class CourtyardPolygonBuilder
{
    /// <summary>The closed courtyard contours; empty when the footprint draws none that close.</summary>
    public static Paths64 Build(Footprint footprint, LayerId layer)
    {
        ArgumentNullException.ThrowIfNull(footprint);
        var shapes = footprint.Graphics.OfType<Shape>()
            .Where(shape => shape.Layer == layer || (shape.Layers?.Contains(layer) ?? false))
            .ToList();
        if (shapes.Count == 0) return [];
        var analysis = BoardOutlineService.AnalyzeContours(shapes, []);
        return analysis.IsValid ? analysis.ValidatedContours : [];
    }
}
