using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Rules;

/// <summary>
/// Flags two symbols whose body drawings overlap. Boxes that only touch do not count; power
/// symbols are left out.
/// </summary>
public sealed class SymbolOverlapRule : ISchematicQualityRule
{
    private const double PenaltyValue = 3.0;

    public string Id => "symbol_overlap";
    public string Name => "Symbols Do Not Overlap";
    public QualityCategory Category => QualityCategory.Readability;
    public DrcSeverity DefaultSeverity => DrcSeverity.Error;

    public IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);
        var bodies = schematic.Symbols
            .Where(symbol => !context.Geometry.IsPowerSymbol(symbol))
            .Select(symbol => (Symbol: symbol, Box: context.Geometry.SymbolBodyBox(symbol)))
            .Where(item => item.Box.Width > 0 && item.Box.Height > 0)
            .ToList();
        var violations = new List<QualityViolation>();
        for (var i = 0; i < bodies.Count; i++)
        {
            for (var j = i + 1; j < bodies.Count; j++)
            {
                if (Overlap(bodies[i].Box, bodies[j].Box) is not { } overlap) continue;
                // The pair is named in ID order, so the violation ID does not depend on drawing order.
                var (a, b) = bodies[i].Symbol.Id.CompareTo(bodies[j].Symbol.Id) <= 0
                    ? (bodies[i].Symbol, bodies[j].Symbol)
                    : (bodies[j].Symbol, bodies[i].Symbol);
                violations.Add(new QualityViolation(
                    $"{Id}:{a.Id}:{b.Id}", Id,
                    $"Symbols '{a.Reference}' and '{b.Reference}' overlap; move them apart.",
                    DefaultSeverity, Category, overlap.Center, [a, b], PenaltyValue, overlap));
            }
        }
        return violations;
    }

    /// <summary>The shared area of two boxes, or null when they are apart or only touch.</summary>
    internal static Box2L? Overlap(Box2L a, Box2L b)
    {
        var left = Math.Max(a.Left, b.Left);
        var top = Math.Max(a.Top, b.Top);
        var right = Math.Min(a.Right, b.Right);
        var bottom = Math.Min(a.Bottom, b.Bottom);
        return right > left && bottom > top ? Box2L.FromCorners(new Vector2L(left, top), new Vector2L(right, bottom)) : null;
    }
}
