using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.DesignQuality.BoardRules;

/// <summary>
/// Flags polarized components (Diodes D* and Capacitors C* whose LibraryId names a
/// polarized package) that carry no silkscreen graphic on F.SilkS or B.SilkS.
/// Only drawn shapes (line, arc, polygon) count as a polarity or pin-1 mark; text
/// is not considered.
///
/// Only footprints with at least one SMD pad are checked; unpolarized passives
/// (R*, L*) and non-polarized capacitors are out of scope.
/// </summary>
public sealed class PolarityMarkMissingRule : IBoardQualityRule
{
    public string Id => "polarity_mark_missing";
    public string Name => "Polarized Component Missing Silk Polarity Mark";
    public QualityCategory Category => QualityCategory.Documentation;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;
    public QualityConfidence Confidence => QualityConfidence.Heuristic;

    private const double PenaltyValue = 1.5;

    /// <summary>
    /// These markers match as case-insensitive substrings anywhere in LibraryId, so "Elec" also
    /// matches "Electrolytic".
    /// </summary>
    private static readonly string[] PolarizedCapMarkers = { "CP_", "Tantalum", "Elec" };

    public IReadOnlyList<BoardQualityViolation> Check(Board board, BoardQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(context);

        var violations = new List<BoardQualityViolation>();

        foreach (var fp in board.Footprints)
        {
            if (fp.Dnp)
            {
                continue;
            }

            var reference = fp.Reference;
            if (string.IsNullOrEmpty(reference))
            {
                continue;
            }

            if (reference.Contains('?', StringComparison.Ordinal))
            {
                continue;
            }

            var prefix = char.ToUpperInvariant(reference[0]);
            // The prefix test is case-insensitive. Only capacitors and diodes are considered.
            if (prefix is not 'C' and not 'D')
            {
                continue;
            }

            // A C-prefixed part is only polarized when its package is polarized;
            // D-prefixed diodes are always polarized.
            if (prefix == 'C' && !IsPolarizedCapFootprint(fp.LibraryId))
            {
                continue;
            }

            // Footprints that have only through-hole pads are skipped.
            if (!fp.Pads.Any(p => p.Attribute == PadMountType.Smd))
            {
                continue;
            }

            // Any Shape on either silk layer counts as a mark, whatever its position or form. Only
            // Shape graphics are considered, not other graphic types.
            if (fp.Graphics.OfType<Shape>().Any(s => s.Layer == LayerId.FSilkS || s.Layer == LayerId.BSilkS))
            {
                continue;
            }

            violations.Add(new BoardQualityViolation(
                Id: $"{Id}:{fp.Id}",
                RuleId: Id,
                Message: $"Polarized component '{fp.Reference}' has no silkscreen graphic (line, arc, or polygon) to indicate polarity or pin 1. Add a '+', cathode stripe, or pin-1 mark to the footprint's F.SilkS layer.",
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
    /// A null or empty LibraryId is treated as an unpolarized capacitor, so that part is never
    /// reported.
    /// </summary>
    private static bool IsPolarizedCapFootprint(string? libraryId) =>
        !string.IsNullOrEmpty(libraryId) &&
        Array.Exists(PolarizedCapMarkers, m => libraryId.Contains(m, StringComparison.OrdinalIgnoreCase));
}
