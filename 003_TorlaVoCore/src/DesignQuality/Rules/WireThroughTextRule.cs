/*
 * Gathers the shown text boxes of symbols and of local, global and hierarchical labels, drops
 * boxes with no area, then tests every wire against every box with CrossesInterior, which
 * ConnectedWireWrapRule also uses for symbol bodies. Each hit gives one violation whose ID
 * includes the box's corner, so separate boxes of one item stay distinct.
 */
using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Rules;

/// <summary>
/// Flags a wire that runs through drawn text: a symbol's shown field or a label's text. A label's
/// own text does not count for a wire ending at the label's connection point.
/// </summary>
public sealed class WireThroughTextRule : ISchematicQualityRule
{
    private const double PenaltyValue = 1.0;

    public string Id => "wire_through_text";
    public string Name => "Wires Do Not Run Through Text";
    public QualityCategory Category => QualityCategory.Readability;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;

    public IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);
        var texts = schematic.Symbols.Cast<SchematicItem>()
            .Concat(schematic.Labels).Concat(schematic.GlobalLabels).Concat(schematic.HierarchicalLabels)
            .SelectMany(item => SchematicGeometry.TextBoxes(item).Select(box => (Item: item, Box: box)))
            .Where(text => text.Box.Width > 0 && text.Box.Height > 0)
            .ToList();
        var violations = new List<QualityViolation>();
        foreach (var wire in schematic.Wires)
        {
            foreach (var (item, box) in texts)
            {
                // A wire ending at a label's connection point is skipped only for that label's own
                // boxes.
                if (item is SchLabelBase label && (wire.Start == label.Position || wire.End == label.Position)) continue;
                if (!CrossesInterior(wire.Start, wire.End, box)) continue;
                violations.Add(new QualityViolation(
                    $"{Id}:{wire.Id}:{item.Id}:{box.Left}:{box.Top}", Id,
                    "A wire runs through text; move the wire or the text.",
                    DefaultSeverity, Category, box.Center, [wire, item], PenaltyValue, box));
            }
        }
        return violations;
    }

    /// <summary>Whether an axis-aligned segment enters the open interior of the box.</summary>
    internal static bool CrossesInterior(Vector2L a, Vector2L b, Box2L box)
    {
        // A horizontal wire counts only when its Y lies strictly inside the box and its X span
        // reaches inside; with a box from left 0 to right 10, a wire from X 10 to 20 only touches
        // the edge.
        if (a.Y == b.Y)
            return a.Y > box.Top && a.Y < box.Bottom && Math.Max(a.X, b.X) > box.Left && Math.Min(a.X, b.X) < box.Right;
        if (a.X == b.X)
            return a.X > box.Left && a.X < box.Right && Math.Max(a.Y, b.Y) > box.Top && Math.Min(a.Y, b.Y) < box.Bottom;
        // A slanting wire is judged only by its end points, so one crossing the box with both ends
        // outside is not flagged.
        return box.Contains(a) || box.Contains(b);
    }
}
