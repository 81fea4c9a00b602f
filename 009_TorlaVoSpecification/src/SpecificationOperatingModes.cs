/*
 * Detects clashes between mutually exclusive operating modes, where loads share a mode group
 * compared case-insensitively. MissionConflicts compares each group's summed active hours with the
 * mission window. Conflicts and Inspect flag a group when two or more of the chosen loads belong
 * to it. Inspect reports each group once, taking its witnesses and times from the first visit or
 * interval that exposed it.
 */
namespace TorlaVo.Specification;

public static class SpecificationOperatingModes
{
    public static void ValidateGroup(string? group)
    {
        // Null means no group. Otherwise the name must be non-blank, at most 120 characters, have
        // no outer whitespace and no control characters, so " A" fails the trim check.
        if (group is not null && (string.IsNullOrWhiteSpace(group) || group.Length > 120 || group != group.Trim()
            || group.Any(char.IsControl)))
            throw new ArgumentException("Use a mode group name of 1–120 characters without outer whitespace or control characters, or leave it blank.");
    }

    public static IReadOnlyList<string> MissionConflicts(SpecificationEnergyBudget budget)
    {
        // Without a mission window there is nothing to exceed, so no conflicts are reported.
        if (budget.WindowHours is not { } window) return [];
        // Null ActiveHours counts as 0. Loads of 3 h and 4 h in one group total 7 h, which exceeds
        // a 6 h window; a total equal to the window passes.
        return Groups(budget.Loads).Where(group => group.Sum(load => load.ActiveHours ?? 0) > window)
            .Select(group => $"{group.Key}: mutually exclusive modes need {SpecificationDesignViewEditor.Format(group.Sum(load => load.ActiveHours ?? 0))} h, exceeding the {SpecificationDesignViewEditor.Format(window)} h mission window.").ToArray();
    }

    internal static IEnumerable<IGrouping<string, SpecificationEnergyLoad>> Groups(IEnumerable<SpecificationEnergyLoad> loads)
        => loads.Where(load => load.ExclusiveModeGroup is not null).GroupBy(load => load.ExclusiveModeGroup!, StringComparer.OrdinalIgnoreCase);

    internal static bool Conflicts(SpecificationEnergyBudget budget, IEnumerable<string> ids)
        => Groups(Select(budget, ids)).Any(group => group.Count() > 1);

    internal static IReadOnlyList<SpecificationModeConflict> Inspect(
        SpecificationEnergyBudget budget,
        IReadOnlyList<SpecificationTimelineVisit> visits,
        IReadOnlyList<SpecificationTimelineInterval> intervals)
    {
        var found = new Dictionary<string, SpecificationModeConflict>(StringComparer.OrdinalIgnoreCase);
        // Tracks are numbered from 1 in order of their first appearance among the visits.
        var trackNumbers = visits.Select(visit => visit.TrackId).Distinct(StringComparer.Ordinal).Select((id, index) => (id, index: index + 1))
            .ToDictionary(track => track.id, track => track.index, StringComparer.Ordinal);
        void Add(IEnumerable<string> ids, IReadOnlyList<SpecificationTimelineVisit> witnesses, decimal? start, decimal? end)
        {
            foreach (var group in Groups(Select(budget, ids)).Where(group => group.Count() > 1))
            {
                var modeIds = group.Select(load => load.Id).ToArray();
                // The first report for a group wins, so single visits, checked before intervals,
                // supply its witnesses and times.
                if (!found.ContainsKey(group.Key))
                {
                    // Witnesses are the passed visits whose loads include any of this group's
                    // loads.
                    SpecificationModeVisit[] witnessRows = witnesses.Where(visit => (visit.LoadIds ?? []).Intersect(modeIds, StringComparer.Ordinal).Any())
                        .Select(visit => new SpecificationModeVisit(visit.TrackId, visit.VisitIndex,
                            $"Track {trackNumbers[visit.TrackId]} · {visit.TrackTitle} · visit {visit.VisitIndex + 1}: {visit.StepTitle}"))
                        .ToArray();
                    found.Add(group.Key, new SpecificationModeConflict(group.Key, group.Select(load => load.Title).ToArray(), witnessRows, start, end));
                }
            }
        }

        foreach (SpecificationTimelineVisit visit in visits) Add(visit.LoadIds ?? [], [visit], visit.StartSeconds, visit.EndSeconds);
        foreach (SpecificationTimelineInterval interval in intervals.Where(interval => interval.HasModeConflict))
            Add(interval.LoadIds, interval.Visits, interval.StartSeconds, interval.EndSeconds);
        return [.. found.Values];
    }

    private static IEnumerable<SpecificationEnergyLoad> Select(SpecificationEnergyBudget budget, IEnumerable<string> ids)
    {
        // Ids match ordinally and case-sensitively, unlike group names, and budget order is kept.
        var selected = ids.ToHashSet(StringComparer.Ordinal);
        return budget.Loads.Where(load => selected.Contains(load.Id));
    }
}
