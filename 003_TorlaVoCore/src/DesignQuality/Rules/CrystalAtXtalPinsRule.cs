/*
 * Flags a crystal whose legs are drawn far from the single IC pin each leg connects to, or whose
 * grounded load capacitors sit far from those legs. Check first indexes the net graph twice: net
 * name to non-power pins, and (symbol, pin number) to net and position. It then pairs each crystal
 * leg with the lone IC pin on its net and measures both distances against the reach constants.
 * Crystals that do not fit this pattern are skipped rather than reported.
 */
using TorlaVo.Core.Drc;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorlaVo.Core.DesignQuality.Rules;

public sealed class CrystalAtXtalPinsRule : ISchematicQualityRule
{
    /// <summary>
    /// These limits are in schematic position units. The messages divide by 10000 to print
    /// millimetres, so 254000 prints as 25.4 mm and 127000 as 12.7 mm.
    /// </summary>
    public const long CrystalReach = 254000L;
    public const long LoadCapReach = 127000L;
    private const double Penalty = 2.0;

    public string Id => "crystal_at_xtal_pins";
    public string Name => "Crystal At Oscillator Pins";
    public QualityCategory Category => QualityCategory.Placement;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;
    public QualityConfidence Confidence => QualityConfidence.Heuristic;

    public IReadOnlyList<QualityViolation> Check(Schematic schematic, SchematicQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(schematic);
        ArgumentNullException.ThrowIfNull(context);

        var pinsByNet = new Dictionary<string, List<SchNetPin>>(StringComparer.Ordinal);
        foreach (var net in context.NetGraph.Nets.Values)
            pinsByNet[net.Name] = net.Pins.Where(p => !context.Geometry.IsPowerSymbol(p.Symbol)).ToList();

        // A pin listed on more than one net keeps the first net met, because TryAdd ignores later
        // entries.
        var netOfPin = new Dictionary<(SchSymbol Symbol, string PinNumber), (string Net, Vector2L Position)>();
        foreach (var (net, pins) in pinsByNet)
            foreach (var pin in pins)
                netOfPin.TryAdd((pin.Symbol, pin.PinNumber), (net, pin.WorldPosition));

        var violations = new List<QualityViolation>();
        foreach (var crystal in schematic.Symbols.Where(s =>
                     !context.Geometry.IsPowerSymbol(s) && IsCrystal(s, context)))
        {
            // Crystal pins with no net entry become null and OfType drops them, so legs keep the
            // order of Geometry.Pins minus any unconnected pins.
            var legs = context.Geometry.Pins(crystal)
                .Select(p => netOfPin.TryGetValue((crystal, p.PinNumber), out var n) ? n : ((string Net, Vector2L Position)?)null)
                .OfType<(string Net, Vector2L Position)>().ToList();
            if (legs.Count != 2) continue;
            if (legs.Any(l => PowerNetClassifier.IsGround(l.Net) || PowerNetClassifier.IsPositiveRail(l.Net))) continue;

            var solePins = legs.Select(l => SoleIcPin(pinsByNet, l.Net, context)).ToList();
            // Each leg's net must carry exactly one IC-classed pin, and both of those pins must
            // belong to one symbol. solePins[i] lines up with legs[i], and the loop below relies
            // on that.
            if (solePins.Any(p => p is null) || !ReferenceEquals(solePins[0]!.Symbol, solePins[1]!.Symbol)) continue;

            var reasons = new List<string>();
            for (var i = 0; i < 2; i++)
            {
                var distance = Distance(legs[i].Position, solePins[i]!.WorldPosition);
                if (distance > CrystalReach)
                    reasons.Add(string.Create(CultureInfo.InvariantCulture,
                        $"leg on {legs[i].Net} is {distance / 10000.0:0.0} mm from {solePins[i]!.Symbol.Reference}.{solePins[i]!.PinNumber}"));

                // Every qualifying capacitor on the leg net is measured from that leg's position.
                // For example, a cap pin 150000 units away exceeds 127000 and is reported as "15.0
                // mm".
                foreach (var load in pinsByNet[legs[i].Net].Where(p => !ReferenceEquals(p.Symbol, crystal)))
                {
                    if (IsLoadCap(load.Symbol, netOfPin, context))
                    {
                        var loadDistance = Distance(load.WorldPosition, legs[i].Position);
                        if (loadDistance > LoadCapReach)
                            reasons.Add(string.Create(CultureInfo.InvariantCulture,
                                $"load cap {load.Symbol.Reference} is {loadDistance / 10000.0:0.0} mm from the leg on {legs[i].Net}"));
                    }
                }
            }

            // All reasons are joined into one violation per crystal. Its confidence is set to
            // Deterministic rather than the rule's Heuristic.
            if (reasons.Count > 0)
                violations.Add(new QualityViolation(
                    $"{Id}:{crystal.Id}",
                    Id,
                    $"Crystal '{crystal.Reference}' is not drawn at its oscillator pins: {string.Join("; ", reasons)}.",
                    DefaultSeverity,
                    Category,
                    crystal.Position,
                    [crystal],
                    Penalty,
                    context.Geometry.SymbolBodyBox(crystal),
                    Confidence: QualityConfidence.Deterministic));
        }

        return violations;
    }

    /// <summary>
    /// Returns the one pin on the net whose owner IsIcOwnerRefDes accepts, judged by reference and
    /// pin count. Returns null when there are none or several.
    /// </summary>
    private static SchNetPin? SoleIcPin(Dictionary<string, List<SchNetPin>> pinsByNet, string net, SchematicQualityContext context)
    {
        var pins = pinsByNet[net].Where(p =>
            SupportOwnershipClassification.IsIcOwnerRefDes(
                p.Symbol.Reference, context.Geometry.Pins(p.Symbol).Count)).ToList();
        return pins.Count == 1 ? pins[0] : null;
    }

    /// <summary>
    /// A load cap here is a two-pin 'C' reference with at least one pin indexed on a ground net;
    /// the other pin's net is not checked.
    /// </summary>
    private static bool IsLoadCap(SchSymbol symbol, Dictionary<(SchSymbol Symbol, string PinNumber), (string Net, Vector2L Position)> netOfPin, SchematicQualityContext context)
    {
        if (!CompletenessRuleHelpers.RefDesHasPrefix(symbol.Reference, 'C') || context.Geometry.Pins(symbol).Count != 2)
            return false;
        return context.Geometry.Pins(symbol).Any(p =>
            netOfPin.TryGetValue((symbol, p.PinNumber), out var n) && PowerNetClassifier.IsGround(n.Net));
    }

    private static bool IsCrystal(SchSymbol symbol, SchematicQualityContext context)
        => SupportOwnershipClassification.IsCrystalSemanticOwner(
            symbol.Reference, symbol.LibId, context.Geometry.Pins(symbol).Count);

    /// <summary>
    /// Computes Euclidean distance in doubles and rounds it to the nearest unit; for example,
    /// offsets of 30000 and 40000 give 50000.
    /// </summary>
    private static long Distance(Vector2L a, Vector2L b)
    {
        var dx = (double)(a.X - b.X);
        var dy = (double)(a.Y - b.Y);
        return (long)Math.Round(Math.Sqrt(dx * dx + dy * dy));
    }
}
