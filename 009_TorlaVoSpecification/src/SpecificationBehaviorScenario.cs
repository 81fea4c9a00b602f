using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// A rehearsed example through one walkthrough: the visits taken, their durations, active loads and
/// input values, optional parallel tracks through other walkthroughs and the signals between them.
/// The flow and energy budget are copies of those the scenario was rehearsed against.
/// </summary>
public sealed partial record SpecificationBehaviorScenario(
    string Id,
    string Title,
    SpecificationFlow Flow,
    SpecificationEnergyBudget Energy,
    IReadOnlyList<SpecificationScenarioVisit> Visits,
    string ExpectedOutcome,
    string Assumptions)
{
    public IReadOnlyList<SpecificationScenarioTrack>? ParallelTracks { get; init; }
    public IReadOnlyList<SpecificationScenarioSignal>? Signals { get; init; }

    /// <summary>The main walkthrough as track "main" starting at zero, followed by the parallel tracks.</summary>
    private IEnumerable<SpecificationScenarioTrack> Tracks =>
        new[] { new SpecificationScenarioTrack("main", Flow.Title, 0m, Flow, Visits) }.Concat(ParallelTracks ?? []);

    /// <summary>
    /// Checks every track's visits: 1 to 128 visits starting without a path, each later visit
    /// reached by a path of its walkthrough from the previous step, bounded durations, known loads
    /// and inputs of the walkthrough.
    /// </summary>
    public void ValidateVisits()
    {
        var tracks = Tracks.ToArray();
        if (tracks.Length > 9 || tracks.Any(track => track is null || string.IsNullOrWhiteSpace(track.Id) || track.Id.Length > 100) ||
            tracks.Select(track => track.Id).Distinct(StringComparer.Ordinal).Count() != tracks.Length)
            throw new ArgumentException("Use at most eight parallel tracks with distinct identities.");
        var loads = Energy.Loads.Select(load => load.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var track in tracks)
        {
            if (track.StartSeconds is < 0m or > 3600000000m || string.IsNullOrWhiteSpace(track.Title) || track.Title.Length > 240)
                throw new ArgumentException("Name each track and give it a nonnegative start time up to 1,000,000 hours, or leave it unknown.");
            if (track.Visits is not { Count: >= 1 and <= 128 })
                throw new ArgumentException("A scenario track needs 1 to 128 visits.");
            for (var index = 0; index < track.Visits.Count; index++)
            {
                var visit = track.Visits[index];
                if (visit is null || !track.Flow.Steps.Any(step => step.Id == visit.StepId))
                    throw new ArgumentException("Every visit must name a step of its walkthrough.");
                if (index == 0 ? visit.ViaPathId is not null :
                    !track.Flow.Transitions.Any(path => path.Id == visit.ViaPathId && path.From == track.Visits[index - 1].StepId && path.To == visit.StepId))
                    throw new ArgumentException("Each later visit must follow a path of its walkthrough from the previous visit.");
                if (visit.DwellSeconds is < 0m or > 3600000000m)
                    throw new ArgumentException("Visit durations must be nonnegative and at most 1,000,000 hours, or unknown.");
                if (visit.LoadIds is { } ids && (ids.Distinct(StringComparer.Ordinal).Count() != ids.Count || ids.Any(id => !loads.Contains(id))))
                    throw new ArgumentException("Active loads must be distinct rows of the energy budget.");
                SpecificationFlowConditions.ValidateInputs(track.Flow, visit);
            }
        }
    }

    /// <summary>The first visit of any track whose departing path cannot be followed, described; null when every path can.</summary>
    public string? TraversalIssue() => new SpecificationScenarioSignals(this).TraversalIssue();

    /// <summary>True when the walkthroughs and energy budget this scenario copied are unchanged in the given views.</summary>
    public bool InputsMatch(SpecificationDesignViews views)
    {
        ArgumentNullException.ThrowIfNull(views);
        return CanonicalDesignJson.Serialize(Energy) == CanonicalDesignJson.Serialize(views.Energy) &&
            Tracks.All(track => views.Flows.SingleOrDefault(flow => flow.Id == track.Flow.Id) is { } current &&
                CanonicalDesignJson.Serialize(current) == CanonicalDesignJson.Serialize(track.Flow));
    }

    /// <summary>
    /// Sums elapsed time and source energy over every visit. A visit's energy is its duration times
    /// the source power of its active loads; it is unknown when the duration, the activity or a
    /// load's power is unknown, and then no total or margin is given.
    /// </summary>
    public SpecificationScenarioEstimate Estimate()
    {
        ValidateVisits();
        var power = Energy.Loads.ToDictionary(load => load.Id, load => load.SourcePowerMw, StringComparer.Ordinal);
        decimal knownSeconds = 0m, knownEnergy = 0m;
        int unknownDurations = 0, unknownEnergy = 0;
        foreach (var track in Tracks)
        {
            decimal elapsed = track.StartSeconds ?? 0m;
            if (track.StartSeconds is null) unknownDurations++;
            foreach (var visit in track.Visits)
            {
                if (visit.DwellSeconds is { } seconds) elapsed += seconds;
                else unknownDurations++;
                decimal? load = visit.LoadIds?.Aggregate((decimal?)0m, (sum, id) => sum + power[id]);
                if (visit.DwellSeconds * load / 3600m is { } energy) knownEnergy += energy;
                else unknownEnergy++;
            }
            knownSeconds = Math.Max(knownSeconds, elapsed);
        }
        decimal? total = unknownEnergy == 0 ? knownEnergy : null;
        return new(knownSeconds, unknownDurations, knownEnergy, unknownEnergy, total, Energy.UsableSourceEnergyMwh - total);
    }

    /// <summary>
    /// Places every visit of every track on one time axis, splits it into intervals between visit
    /// boundaries, and reports the exclusive mode groups active together and the peak source power.
    /// </summary>
    public SpecificationScenarioTimeline Timeline()
    {
        var estimate = Estimate();
        var visits = new List<SpecificationTimelineVisit>();
        foreach (var track in Tracks)
        {
            decimal? time = track.StartSeconds;
            for (var index = 0; index < track.Visits.Count; index++)
            {
                var visit = track.Visits[index];
                decimal? end = time + visit.DwellSeconds;
                visits.Add(new(track.Id, track.Title, index, track.Flow.Steps.Single(step => step.Id == visit.StepId).Title,
                    time, end, visit.LoadIds));
                time = end;
            }
        }
        var placed = visits.Where(visit => visit.StartSeconds is not null && visit.EndSeconds is not null).ToArray();
        var bounds = placed.SelectMany(visit => new[] { visit.StartSeconds!.Value, visit.EndSeconds!.Value }).Distinct().Order().ToArray();
        var intervals = new List<SpecificationTimelineInterval>();
        for (var index = 0; index + 1 < bounds.Length; index++)
        {
            decimal start = bounds[index], end = bounds[index + 1];
            var active = placed.Where(visit => visit.StartSeconds < end && visit.EndSeconds > start).ToArray();
            var loadIds = active.SelectMany(visit => visit.LoadIds ?? []).Distinct(StringComparer.Ordinal).ToArray();
            intervals.Add(new(start, end, loadIds, active, SpecificationOperatingModes.Conflicts(Energy, loadIds)));
        }
        bool timingKnown = placed.Length == visits.Count;
        decimal? peak = null;
        if (timingKnown && visits.All(visit => visit.LoadIds is not null))
        {
            var power = Energy.Loads.ToDictionary(load => load.Id, load => load.SourcePowerMw, StringComparer.Ordinal);
            peak = intervals.Count == 0 ? 0m : intervals.Select(interval => interval.LoadIds.Aggregate((decimal?)0m, (sum, id) => sum + power[id]))
                .Aggregate((decimal?)0m, (max, value) => max is null || value is null ? null : Math.Max(max.Value, value.Value));
        }
        return new(visits, intervals, SpecificationOperatingModes.Inspect(Energy, visits, intervals), timingKnown, peak, estimate);
    }
}

public sealed partial record SpecificationScenarioTrack
{
    /// <summary>The track as a scenario of its own against the given energy budget, for rehearsing it alone.</summary>
    public SpecificationBehaviorScenario AsScenario(SpecificationEnergyBudget energy) => new(Id, Title, Flow, energy, Visits, "", "");
}
