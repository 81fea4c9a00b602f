using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.Core.DesignQuality.Rules;

/// <summary>
/// Flags a symbol's shown field text (reference, value, ...) that overlaps another symbol's body
/// or another symbol's field text. Boxes that only touch do not count; power symbols' bodies are
/// left out, since their value is drawn on them by design.
/// </summary>
public sealed class TextNotOverlappingRule : ISchematicQualityRule
{
    private const double PenaltyValue = 1.0;

    public string Id => "text_not_overlapping";
    public string Name => "Text Does Not Overlap";
    public QualityCategory Category => QualityCategory.Readability;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;

    /// <summary>
    /// True when the two boxes come closer than <paramref name="separation"/> on both axes; with a
    /// zero separation, when they share area (touching is not enough).
    /// </summary>
    public static bool BoxesWithinSeparation(Box2L a, Box2L b, long separation) =>
        a.Left < b.Right + separation && b.Left < a.Right + separation
        && a.Top < b.Bottom + separation && b.Top < a.Bottom + separation;

    /// <summary>True when the centre of <paramref name="text"/> lies inside <paramref name="body"/>.</summary>
    public static bool BoxCentreInside(Box2L text, Box2L body) => body.Contains(text.Center);

    public IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);
        var texts = schematic.Symbols
            .SelectMany(symbol => SchematicGeometry.NamedTextBoxes(symbol).Select(text => (Symbol: symbol, text.Box)))
            .Where(text => text.Box.Width > 0 && text.Box.Height > 0)
            .ToList();
        var bodies = schematic.Symbols
            .Where(symbol => !context.Geometry.IsPowerSymbol(symbol))
            .Select(symbol => (Symbol: symbol, Box: context.Geometry.SymbolBodyBox(symbol)))
            .Where(body => body.Box.Width > 0 && body.Box.Height > 0)
            .ToList();
        var violations = new List<QualityViolation>();
        foreach (var text in texts)
        {
            foreach (var body in bodies.Where(body => !ReferenceEquals(body.Symbol, text.Symbol)
                && BoxesWithinSeparation(text.Box, body.Box, 0)))
            {
                violations.Add(Violation($"Text of '{text.Symbol.Reference}' overlaps symbol '{body.Symbol.Reference}'; move it clear.",
                    text.Symbol, body.Symbol, text.Box, body.Box));
            }
        }
        for (var i = 0; i < texts.Count; i++)
        {
            for (var j = i + 1; j < texts.Count; j++)
            {
                if (ReferenceEquals(texts[i].Symbol, texts[j].Symbol)
                    || !BoxesWithinSeparation(texts[i].Box, texts[j].Box, 0)) continue;
                violations.Add(Violation(
                    $"Texts of '{texts[i].Symbol.Reference}' and '{texts[j].Symbol.Reference}' overlap; move them apart.",
                    texts[i].Symbol, texts[j].Symbol, texts[i].Box, texts[j].Box));
            }
        }
        return violations;
    }

    private QualityViolation Violation(string message, SchSymbol a, SchSymbol b, Box2L first, Box2L second)
    {
        var overlap = SymbolOverlapRule.Overlap(first, second) ?? first;
        return new QualityViolation(
            $"{Id}:{a.Id}:{b.Id}:{first.Left}:{first.Top}", Id, message,
            DefaultSeverity, Category, overlap.Center, [a, b], PenaltyValue, overlap);
    }
}
