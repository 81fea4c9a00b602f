namespace TorlaVo.Specification;

/// <summary>One visit of a scenario track: the step, the path that reached it, how long it lasts, the loads active and the input values entered.</summary>
public sealed record SpecificationScenarioVisit(
    string StepId,
    string? ViaPathId,
    decimal? DwellSeconds,
    IReadOnlyList<string>? LoadIds,
    IReadOnlyList<SpecificationScenarioInputValue>? Inputs)
{
    /// <summary>Null means the activity is unknown; an empty list means no load is active.</summary>
    public IReadOnlyList<string>? LoadIds { get; set; } = LoadIds;
    public IReadOnlyList<SpecificationScenarioInputValue>? Inputs { get; set; } = Inputs;
}

/// <summary>A value entered for one walkthrough input in one visit; null is unknown, and switches use 1 for yes and 0 for no.</summary>
public sealed record SpecificationScenarioInputValue(string InputId, decimal? Value);

/// <summary>A track of a scenario: a walkthrough rehearsed from its start time, beside the others.</summary>
public sealed partial record SpecificationScenarioTrack(
    string Id,
    string Title,
    decimal? StartSeconds,
    SpecificationFlow Flow,
    IReadOnlyList<SpecificationScenarioVisit> Visits);

/// <summary>
/// A signal sent when one track departs a visit along a path and received, after a delay, as an
/// input value of a visit in another track.
/// </summary>
public sealed record SpecificationScenarioSignal(
    string Id,
    string Title,
    string? SourceTrackId,
    int SourceVisitIndex,
    string? SourcePathId,
    string? TargetTrackId,
    int TargetVisitIndex,
    string? TargetStepId,
    string InputId,
    decimal? Value,
    decimal? DelaySeconds);

/// <summary>When a signal is sent, arrives and is due, the value delivered and what that means for the receiving visit.</summary>
public sealed record SpecificationScenarioSignalResult(
    SpecificationScenarioSignal Signal,
    string Sender,
    string Receiver,
    decimal? SentSeconds,
    decimal? ArrivesSeconds,
    decimal? DueSeconds,
    decimal? Value,
    string Status);

/// <summary>Elapsed time and source energy of a scenario, with what remains unknown.</summary>
public sealed record SpecificationScenarioEstimate(
    decimal KnownSeconds,
    int UnknownDurations,
    decimal KnownEnergyMwh,
    int UnknownEnergyVisits,
    decimal? TotalEnergyMwh,
    decimal? SourceMarginMwh);

/// <summary>All visits on one time axis, the intervals between their boundaries, the mode conflicts found and the peak source power.</summary>
public sealed record SpecificationScenarioTimeline(
    IReadOnlyList<SpecificationTimelineVisit> Visits,
    IReadOnlyList<SpecificationTimelineInterval> Intervals,
    IReadOnlyList<SpecificationModeConflict> ModeConflicts,
    bool TimingKnown,
    decimal? PeakSourcePowerMw,
    SpecificationScenarioEstimate Estimate);

/// <summary>One visit placed on the time axis; its times are unknown once any earlier duration of its track is.</summary>
public sealed record SpecificationTimelineVisit(
    string TrackId,
    string TrackTitle,
    int VisitIndex,
    string StepTitle,
    decimal? StartSeconds,
    decimal? EndSeconds,
    IReadOnlyList<string>? LoadIds);

/// <summary>A span between visit boundaries, the visits overlapping it, their loads, and whether exclusive modes meet in it.</summary>
public sealed record SpecificationTimelineInterval(
    decimal StartSeconds,
    decimal EndSeconds,
    IReadOnlyList<string> LoadIds,
    IReadOnlyList<SpecificationTimelineVisit> Visits,
    bool HasModeConflict);

/// <summary>An exclusive mode group whose modes are active together, with the visits that show it and when.</summary>
public sealed record SpecificationModeConflict(
    string Group,
    IReadOnlyList<string> Modes,
    IReadOnlyList<SpecificationModeVisit> Visits,
    decimal? StartSeconds,
    decimal? EndSeconds);

/// <summary>A visit witnessing a mode conflict, by track and index, with its label.</summary>
public sealed record SpecificationModeVisit(string TrackId, int VisitIndex, string Label);
