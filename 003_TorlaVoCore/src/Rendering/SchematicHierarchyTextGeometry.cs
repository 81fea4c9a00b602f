using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.Rendering;

/// <summary>
/// Resolves the text pose of global and hierarchical labels: the stroke-text request (its anchor
/// moved off the label's connection point by the flag, one text height toward the side the text
/// runs to, as <see cref="SchematicGeometry"/> boxes it), the pen used, and the built ink, or no
/// ink and the failure when the text cannot be built.
/// </summary>
public static class SchematicHierarchyTextGeometry
{
    /// <summary>The pen of a label with no thickness of its own: an eighth of its text height.</summary>
    private const int DefaultPenDivisor = 8;

    public static SchematicHierarchyTextPose? ResolveHierarchicalLabel(SchHierarchicalLabel label) => Resolve(label);

    public static SchematicHierarchyTextPose? ResolveGlobalLabel(SchGlobalLabel label) => Resolve(label);

    /// <summary>Null for a label with no text.</summary>
    private static SchematicHierarchyTextPose? Resolve(SchLabelBase label)
    {
        ArgumentNullException.ThrowIfNull(label);
        if (string.IsNullOrEmpty(label.Name)) return null;
        long side = label.JustifyH switch { TextJustifyH.Left => 1, TextJustifyH.Right => -1, _ => 0 };
        var shift = Vector2L.Rotate(new Vector2L(side * label.TextHeight, 0), (label.Orientation % 180 + 180) % 180);
        long pen = label.Thickness is > 0 ? label.Thickness.Value : Math.Max(1, label.TextHeight / DefaultPenDivisor);
        var request = new SchematicStrokeTextRequest(
            label.Name, label.Position + shift, label.Orientation, label.JustifyH, label.JustifyV,
            label.TextHeight, label.TextWidth, pen, label.IsBold, label.IsItalic, label.IsMirrored);
        var built = SchematicStrokeTextGeometry.TryBuild(request, out var primitive, out var failure);
        return new SchematicHierarchyTextPose(
            label is SchGlobalLabel ? SchematicHierarchyTextKind.GlobalLabel : SchematicHierarchyTextKind.HierarchicalLabel,
            label switch { SchGlobalLabel g => g.Shape, SchHierarchicalLabel h => h.Shape, _ => null },
            label.IsMirrored,
            new SchematicHierarchyTextRenderFrame(),
            request,
            label.TextHeight,
            label.TextWidth,
            pen,
            SchematicHierarchyTextEndpointCap.Round,
            built ? primitive!.InkBounds.Size.X : 0,
            built ? primitive! : null!,
            built ? null! : failure!);
    }
}
