/*
 * Reports each crystal that lacks, on some non-ground terminal net, a two-pin capacitor bridging
 * that net to ground. Check picks crystals with its own IsCrystal test and looks up their nets in
 * a symbol-to-net map built once from the net graph. It then asks
 * CompletenessRuleHelpers.HasTwoPinClassBridging about every terminal.
 */
using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorlaVo.Core.DesignQuality.Rules;

public sealed class CrystalLoadCapsPresentRule : ISchematicQualityRule
{
    private const double MissingPenalty = 2.0;

    public string Id => "crystal_load_caps_present";
    public string Name => "Crystal Load Caps Present";
    public QualityCategory Category => QualityCategory.Completeness;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;
    public QualityConfidence Confidence => QualityConfidence.Heuristic;

    public IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);

        var violations = new List<QualityViolation>();
        var symbolNets = CompletenessRuleHelpers.BuildSymbolNetMap(context.NetGraph);
        foreach (var sym in schematic.Symbols)
        {
            if (context.Geometry.IsPowerSymbol(sym)) continue;
            if (!IsCrystal(sym, context)) continue;
            // A crystal absent from the net map is skipped without a report.
            if (!symbolNets.TryGetValue(sym.Id, out var nets)) continue;
            var terminals = nets.Where(n => !PowerNetClassifier.IsGround(n)).ToList();
            // A crystal whose nets are all ground has no terminals and is reported outright. So is
            // one where any terminal lacks the bridge.
            if (terminals.Count == 0
                || terminals.Any(term => !CompletenessRuleHelpers.HasTwoPinClassBridging(
                       schematic, context, symbolNets, 'C', term, PowerNetClassifier.IsGround)))
            {
                violations.Add(new QualityViolation($"{Id}:{sym.Id}", Id, $"Crystal '{sym.Reference}' is missing a load capacitor to ground on at least one terminal.", DefaultSeverity, Category, sym.Position, new[] { sym }, MissingPenalty, context.Geometry.SymbolBodyBox(sym), Confidence: QualityConfidence.Deterministic));
            }
        }
        return violations;
    }

    private static bool IsCrystal(SchSymbol sym, SchematicQualityContext context)
    {
        if (context.Geometry.Pins(sym).Count != 2) return false;
        // Only the part of LibId after the first colon is tested; for example,
        // "Device:Crystal_Small" becomes "Crystal_Small", which matches case-insensitively.
        var lib = sym.LibId.Contains(':', StringComparison.Ordinal) ? sym.LibId[(sym.LibId.IndexOf(':', StringComparison.Ordinal) + 1)..] : sym.LibId;
        // Failing the name test, a Y or X reference prefix also counts, but only after the two-pin
        // test above has passed.
        return lib.Contains("Crystal", StringComparison.OrdinalIgnoreCase) || CompletenessRuleHelpers.RefDesHasPrefix(sym.Reference, 'Y') || CompletenessRuleHelpers.RefDesHasPrefix(sym.Reference, 'X');
    }
}
