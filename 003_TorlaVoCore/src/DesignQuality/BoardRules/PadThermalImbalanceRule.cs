using TorlaVo.Core.Drc;
using TorlaVo.Core.Editing;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.DesignQuality.BoardRules;

/// <summary>
/// Detects thermal asymmetry on passive-component pads that risks tombstoning
/// (Manhattan effect) during reflow soldering. When a copper pour uses SOLID
/// connection on a pad, the pour drains heat from that pad, so the two ends of
/// the part do not wet at the same time and the component can be lifted off one
/// end. This rule identifies two-pad SMD passives (R, C, L prefixes) whose pads
/// differ: one inside a solid-connected copper pour and the other not.
/// </summary>
public sealed class PadThermalImbalanceRule : IBoardQualityRule
{
    public string Id => "pad_thermal_imbalance";
    public string Name => "Pad Thermal Imbalance (Tombstoning Risk)";
    public QualityCategory Category => QualityCategory.Placement;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;
    public QualityConfidence Confidence => QualityConfidence.Heuristic;

    private const double PenaltyValue = 1.0;
    private static readonly HashSet<char> PassivePrefixes = new() { 'R', 'C', 'L' };

    public IReadOnlyList<BoardQualityViolation> Check(Board board, BoardQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(context);

        // A board with no zones cannot have a pour acting as a heat sink.
        if (board.Zones.Count == 0)
        {
            return Array.Empty<BoardQualityViolation>();
        }

        // Only zones that have an assigned net can be matched to a pad's net. Rule areas and
        // teardrops are excluded.
        var signalZones = board.Zones
            .Where(z => z.NetCode > 0 && !z.IsRuleArea && !z.IsTeardrop)
            .ToList();

        if (signalZones.Count == 0)
        {
            return Array.Empty<BoardQualityViolation>();
        }

        var violations = new List<BoardQualityViolation>();

        foreach (var fp in board.Footprints)
        {
            var reference = fp.Reference;
            if (string.IsNullOrEmpty(reference) || reference.Length == 0)
            {
                continue;
            }

            // Uppercasing lets a reference such as "r1" count as a resistor.
            var prefix = char.ToUpperInvariant(reference[0]);
            if (!PassivePrefixes.Contains(prefix))
            {
                continue;
            }

            // Through-hole pads are ignored. A part is compared only when it has exactly two SMD
            // pads.
            var smdPads = fp.Pads.Where(p => p.Attribute == PadMountType.Smd).ToList();
            if (smdPads.Count != 2)
            {
                continue;
            }

            var pad1 = smdPads[0];
            var pad2 = smdPads[1];
            var net1 = pad1.NetCode;
            var net2 = pad2.NetCode;

            // Pads without a net, or two pads on the same net, are not compared. The rule needs
            // two distinct assigned nets.
            if (net1 <= 0 || net2 <= 0 || net1 == net2)
            {
                continue;
            }

            // Zones are looked up on the copper layer of the footprint's own side.
            var layer = fp.Side == BoardSide.Back ? LayerId.BCu : LayerId.FCu;

            // Each pad is tested as a single point at its board-absolute position, not by its full
            // area.
            var pad1Position = BoardQualityContext.AbsolutePadPosition(fp, pad1);
            var pad2Position = BoardQualityContext.AbsolutePadPosition(fp, pad2);

            var pad1Heated = IsPadHeatedBySolidZone(signalZones, fp, pad1, layer, pad1Position);
            var pad2Heated = IsPadHeatedBySolidZone(signalZones, fp, pad2, layer, pad2Position);

            // A violation requires exactly one pad to be heated. Two heated pads or two unheated
            // pads are treated as balanced.
            if (pad1Heated == pad2Heated)
            {
                continue;
            }

            var heatedNet = pad1Heated ? net1 : net2;
            // If the net code is not found, the numeric code is shown instead, formatted with the
            // invariant culture.
            var heatedNetName = board.Nets.GetByCode(heatedNet)?.Name ?? heatedNet.ToString(System.Globalization.CultureInfo.InvariantCulture);

            violations.Add(new BoardQualityViolation(
                Id: $"{Id}:{fp.Id}",
                RuleId: Id,
                Message: $"Passive '{fp.Reference}' has one pad on net '{heatedNetName}' with a solid (no-thermal-relief) copper pour and the other pad on an unpoured or thermally-relieved net. " +
                         "The solid pour acts as a heat sink and causes uneven cooling during reflow, risking tombstoning. " +
                         "Switch the zone to thermal relief spokes or move the component away from the pour edge.",
                Severity: DefaultSeverity,
                Category: Category,
                Location: fp.Position,
                InvolvedItems: new SingleItemList<BoardItem>(fp),
                PenaltyValue: PenaltyValue,
                Confidence: QualityConfidence.Deterministic,
                Impact: QualityImpact.Medium));
        }

        return violations;
    }

    /// <summary>
    /// Returns true when <paramref name="pad"/> of <paramref name="fp"/> lies
    /// inside at least one solid-connected filled zone on the matching net and
    /// layer. Falls back to the zone outline polygon when no filled polygons
    /// exist for the layer.
    /// </summary>
    private static bool IsPadHeatedBySolidZone(
        List<Zone> zones,
        Footprint fp,
        Pad pad,
        LayerId layer,
        Vector2L padPosition)
    {
        foreach (var zone in zones)
        {
            if (zone.NetCode != pad.NetCode)
            {
                continue;
            }

            var layers = zone.Layers;
            if (!layers.Contains(layer))
            {
                continue;
            }

            var copperProps = pad.Padstack.GetCopperProps(layer);
            // The pad, footprint and zone settings are combined into one connection style. Only a
            // Solid result counts as heating.
            var resolved = ZoneConnectionResolver.Resolve(copperProps?.ZoneConnection, fp.ZoneConnection, zone.PadConnection);
            if (resolved != ZoneConnection.Solid)
            {
                continue;
            }

            // When a fill exists on this layer, only the fill decides. A pad inside the outline
            // but sitting in a void of the fill is not heated by this zone.
            if (zone.FilledPolygons.TryGetValue(layer, out var filledPolygons) && filledPolygons.Count > 0)
            {
                // Polygons with fewer than 3 points enclose no area and are skipped.
                var inside = filledPolygons.Any(polygon => polygon.Count >= 3 &&
                    CopperPourConnectHelper.PointInPolygon(padPosition, polygon));

                if (inside)
                {
                    return true;
                }

                continue;
            }

            // Outlines are used only for zones that have no fill on this layer.
            foreach (var polygon in zone.Outlines)
            {
                if (polygon.Count < 3)
                {
                    continue;
                }

                if (CopperPourConnectHelper.PointInPolygon(padPosition, polygon))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
