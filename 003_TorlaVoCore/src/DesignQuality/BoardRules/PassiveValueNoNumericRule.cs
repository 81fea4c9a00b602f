using TorlaVo.Core.Drc;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model;
using TorlaVo.Core.Model.Layers;
using TorlaVo.Core.Model.Padstack;

namespace TorlaVo.Core.DesignQuality.BoardRules;

/// <summary>
/// Flags passive components (R*, C*, L*) whose <see cref="Footprint.Value">Value</see>
/// property contains no numeric characters. Passive values must include a quantity
/// (e.g., "10k", "100nF", "4.7uH"); an R or C with a non-numeric Value is a
/// documentation defect.
///
/// DNP parts, unannotated references, empty values and values that spell a
/// no-component convention (such as "NC" or "DNP") are skipped.
/// </summary>
public sealed class PassiveValueNoNumericRule : IBoardQualityRule
{
    public string Id => "passive_value_no_numeric";
    public string Name => "Passive Component Value Has No Numeric Content";
    public QualityCategory Category => QualityCategory.Naming;
    public DrcSeverity DefaultSeverity => DrcSeverity.Warning;
    public QualityConfidence Confidence => QualityConfidence.Heuristic;

    private const double PenaltyValue = 1.0;

    private static readonly HashSet<char> PassivePrefixes = new() { 'R', 'C', 'L' };

    /// <summary>
    /// Convention strings that legitimately mean "no component placed here".
    /// A passive whose Value is one of these is a deliberate unpopulated
    /// placeholder, not a missing value.
    /// </summary>
    private static readonly HashSet<string> s_noComponentValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "NC", "N.C.", "NI", "N.I.", "NP", "DNI", "DNP", "TBD", "OPEN"
    };

    public IReadOnlyList<BoardQualityViolation> Check(Board board, BoardQualityContext context)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(context);

        var violations = new List<BoardQualityViolation>();

        foreach (var fp in board.Footprints)
        {
            // Parts marked do-not-populate are skipped, since they carry no required value.
            if (fp.Dnp)
            {
                continue;
            }

            var reference = fp.Reference;
            if (string.IsNullOrEmpty(reference))
            {
                continue;
            }

            // A '?' in the reference, as in "R?", marks a part that has not been annotated yet.
            if (reference.Contains('?', StringComparison.Ordinal))
            {
                continue;
            }

            // The prefix test is case-insensitive.
            var prefix = char.ToUpperInvariant(reference[0]);
            if (!PassivePrefixes.Contains(prefix))
            {
                continue;
            }

            var value = fp.Value;
            // Empty and whitespace-only values are skipped, not reported.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // char.IsDigit accepts any Unicode decimal digit. A single digit anywhere is enough,
            // as in "10k" or "4u7".
            if (value.Any(char.IsDigit))
            {
                continue;
            }

            // The value is trimmed before this lookup, and the set ignores case, so " dnp " also
            // matches.
            if (IsNoComponentConvention(value))
            {
                continue;
            }

            violations.Add(new BoardQualityViolation(
                Id: $"{Id}:{fp.Id}",
                RuleId: Id,
                Message: $"Passive component '{fp.Reference}' has value '{fp.Value}' which contains no numeric characters; passive values must include a quantity (e.g., '10k', '100nF', '4.7uH').",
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

    /// <summary>Returns true when <paramref name="value"/> is a documentation convention that means "no component placed here".</summary>
    private static bool IsNoComponentConvention(string value) =>
        s_noComponentValues.Contains(value.Trim());
}
