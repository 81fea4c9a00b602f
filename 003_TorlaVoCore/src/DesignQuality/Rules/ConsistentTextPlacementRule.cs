using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Rules;

/// <summary>
/// Flags a symbol whose visible reference or value field sits on another side of the symbol than
/// the same field of most symbols drawn like it (same library symbol, orientation and mirror).
/// A group of fewer than two symbols has no convention to break; power symbols are left out.
/// </summary>
public sealed class ConsistentTextPlacementRule : ISchematicQualityRule
{
    private const double PenaltyValue = 0.5;
    private static readonly string[] FieldNames = ["Reference", "Value"];

    public string Id => "consistent_text_placement";
    public string Name => "Consistent Text Placement";
    public QualityCategory Category => QualityCategory.Readability;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;

    public IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);
        var violations = new List<QualityViolation>();
        var groups = schematic.Symbols
            .Where(symbol => !context.Geometry.IsPowerSymbol(symbol))
            .GroupBy(symbol => (symbol.LibId, Orientation: Math.Round(symbol.Orientation, 3), symbol.Mirror));
        foreach (var group in groups)
        {
            var members = group.OrderBy(symbol => symbol.Id).ToList();
            if (members.Count < 2) continue;
            foreach (var fieldName in FieldNames)
            {
                var sides = members
                    .Select(symbol => (Symbol: symbol, Field: symbol.Fields.Find(f => f.Name == fieldName && !f.IsHidden)))
                    .Where(item => item.Field is not null && !string.IsNullOrEmpty(item.Field.Value))
                    .Select(item => (Symbol: item.Symbol, Field: item.Field!, Side: SideOf(context.Geometry.SymbolGraphicalBodyBox(item.Symbol), item.Field!.Position)))
                    .ToList();
                if (sides.Count < 2) continue;
                // The convention is the side most of the group uses; a tie leaves no convention.
                var counts = sides.GroupBy(s => s.Side).OrderByDescending(g => g.Count()).ToList();
                if (counts.Count < 2 || counts[0].Count() == counts[1].Count()) continue;
                var convention = counts[0].Key;
                foreach (var (symbol, field, side) in sides.Where(s => s.Side != convention))
                {
                    violations.Add(new QualityViolation(
                        $"{Id}:{symbol.Id}:{fieldName}", Id,
                        $"The {fieldName.ToLowerInvariant()} of '{symbol.Reference}' sits {side.ToString().ToLowerInvariant()} its symbol; symbols like it carry it {convention.ToString().ToLowerInvariant()}.",
                        DefaultSeverity, Category, field.Position, [symbol], PenaltyValue)
                    {
                        Subject = symbol.Reference,
                    });
                }
            }
        }
        return violations;
    }

    private enum Side
    {
        Above,
        Below,
        Left,
        Right,
        Inside,
    }

    /// <summary>The side of the body box the text anchor lies on; the larger overshoot wins.</summary>
    private static Side SideOf(Box2L body, Vector2L at)
    {
        long above = body.Top - at.Y, below = at.Y - body.Bottom, left = body.Left - at.X, right = at.X - body.Right;
        var best = Math.Max(Math.Max(above, below), Math.Max(left, right));
        if (best <= 0) return Side.Inside;
        return best == above ? Side.Above : best == below ? Side.Below : best == left ? Side.Left : Side.Right;
    }
}
