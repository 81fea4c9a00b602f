using System.Globalization;

namespace TorlaVo.AI.Ir.Change;

using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using TorlaVo.Core.Drc;
using TorlaVo.Core.Erc;
using TorlaVo.Core.Model.Schematic;

/// <summary>
/// The invariants (change_sheet.md §7): no new error is introduced, and every
/// intended-open pin is demonstrably open.
/// </summary>
public static class ChangeAcceptance
{
    private const string PinNotConnected = "pin_not_connected";

    /// <summary>
    /// Baselines are cached per snapshot instance and released with it, so evaluating several edits
    /// against one before-state runs the ERC on it only once.
    /// </summary>
    private static readonly ConditionalWeakTable<ChangeSnapshot, Dictionary<string, ErcSeverity>> s_baselines = new();

    /// <param name="batch">
    /// Must be the batch this result was produced from — the intended-open check is
    /// against that batch's own list, not a parameter the caller could get wrong.
    /// </param>
    public static (ImmutableArray<string> Errors, ImmutableArray<string> Warnings) Evaluate(ChangeSnapshot before, AppliedChange applied, ChangeBatch batch)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(applied);
        ArgumentNullException.ThrowIfNull(batch);

        var baseline = s_baselines.GetValue(before, Findings);
        // Only newly placed parts can be intended-open; entries for existing parts are ignored
        // here.
        var openParts = batch.IntendedOpen.Where(t => t.IsNew).Select(t => t.Reference).ToHashSet(StringComparer.Ordinal);
        var errors = new List<string>();
        var warnings = new List<string>();

        // Judge per issue, keyed by identity — never by count and never by rule.
        // Counting per rule would accept one new violation in exchange for one removed.
        foreach (var violation in Run(applied.Result))
        {
            // A finding is on the changed object if any member was touched by the edit or did not
            // exist before it.
            var onChangedObject = violation.Items.Any(i => applied.Affected.Contains(i.Id) || !before.Items.ContainsKey(i.Id));
            var issue = StableFindingId.Of(violation);

            if (!onChangedObject)
            {
                // Not our object: only a new issue, or one worse than what the design
                // already said, counts.
                if (!baseline.TryGetValue(issue, out var was) || violation.Severity < was)
                {
                    errors.Add(string.Create(CultureInfo.InvariantCulture, $"{violation.RuleId}: {violation.Description}"));
                }

                continue;
            }

            // On the changed object, an intended-open pin is satisfied by being
            // unconnected, and nothing else satisfies it.
            var isOpen = violation.RuleId == PinNotConnected && violation.Items.OfType<SchSymbol>().All(s => openParts.Contains(s.Reference));
            // A lower severity value counts as worse, so a finding is old only if its identity
            // existed before and its severity is no worse than it was.
            var wasAlreadyThere = baseline.TryGetValue(issue, out var previous) && violation.Severity >= previous;

            if (violation.Severity == ErcSeverity.Error && !isOpen && !wasAlreadyThere)
            {
                warnings.Add(string.Create(CultureInfo.InvariantCulture, $"{violation.RuleId}: {violation.Description}"));
            }
        }

        // Duplicate messages collapse, because different findings can render to the same rule and
        // description text.
        return ([.. errors.Distinct(StringComparer.Ordinal)], [.. warnings.Distinct(StringComparer.Ordinal)]);
    }

    private static Dictionary<string, ErcSeverity> Findings(ChangeSnapshot snapshot)
    {
        // Keyed by identity, not by rule: counting by rule let one new violation hide
        // beside one removed.
        var map = new Dictionary<string, ErcSeverity>(StringComparer.Ordinal);

        foreach (var violation in Run(snapshot))
        {
            var issue = StableFindingId.Of(violation);

            // Several findings with one identity keep the worst severity.
            map[issue] = map.TryGetValue(issue, out var was) && was < violation.Severity ? was : violation.Severity;
        }

        return map;
    }

    /// <summary>
    /// Excluded findings are dropped on both sides, so an exclusion never shows up as a new or
    /// removed issue.
    /// </summary>
    private static IEnumerable<ErcViolation> Run(ChangeSnapshot snapshot) =>
        ErcEngine.CreateDefault().RunHierarchy(snapshot.Root, snapshot.Root.ErcSettings).Violations.Where(v => !v.IsExcluded);
}
