/*
 * Checks every symbol body, wire and label against the sheet frame and returns one warning per
 * item whose box is not wholly inside it. The frame and symbol boxes come from the context
 * geometry, and an empty list means everything fits.
 */
using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Rules;

/// <summary>Flags symbols, wires and labels that reach outside the sheet's paper.</summary>
public sealed class AllContentWithinSheetFrameRule : ISchematicQualityRule
{
    /// <summary>
    /// Every violation gets this same penalty, however far the item reaches out.
    /// </summary>
    private const double PenaltyValue = 2.0;

    public string Id => "all_content_within_sheet_frame";
    public string Name => "All Content Within Sheet Frame";
    public QualityCategory Category => QualityCategory.Documentation;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;

    /// <summary>True when the box lies wholly on the frame, edges included.</summary>
    public static bool IsBoxInsideFrame(Box2L box, Box2L frame) => frame.Contains(box);

    public IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);
        var frame = context.Geometry.SheetFrame;
        // Symbols use their graphical body box, wires the box spanned by their two ends, and
        // labels a zero-size box at their position, so only a label's anchor point is tested.
        var content = schematic.Symbols
            .Select(symbol => ((SchematicItem)symbol, context.Geometry.SymbolGraphicalBodyBox(symbol), symbol.Reference))
            .Concat(schematic.Wires.Select(wire => ((SchematicItem)wire, Box2L.FromCorners(wire.Start, wire.End), "wire")))
            .Concat(schematic.Labels.Select(label => ((SchematicItem)label, new Box2L(label.Position, Vector2L.Zero), label.Name)));
        var violations = new List<QualityViolation>();
        foreach (var (item, box, name) in content)
        {
            if (IsBoxInsideFrame(box, frame)) continue;
            // The ID joins the rule ID and item ID, giving one violation per offending item,
            // located at its box centre.
            violations.Add(new QualityViolation(
                $"{Id}:{item.Id}", Id, $"'{name}' reaches outside the sheet frame; move it onto the paper.",
                DefaultSeverity, Category, box.Center, [item], PenaltyValue, box));
        }
        return violations;
    }
}
