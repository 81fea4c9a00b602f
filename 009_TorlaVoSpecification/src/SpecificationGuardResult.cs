namespace TorlaVo.Specification;

/// <summary>
/// Whether a path can be followed from a visit: met when every condition is met, manual when the
/// path has no executable conditions, otherwise blocked or unknown, with one result per condition.
/// </summary>
public sealed record SpecificationGuardResult(SpecificationConditionState State, IReadOnlyList<SpecificationConditionResult> Conditions)
{
    /// <summary>Met and manual paths may be followed; blocked and unknown ones may not.</summary>
    public bool CanFollow => State is SpecificationConditionState.Met or SpecificationConditionState.Manual;

    public string Summary => State switch
    {
        SpecificationConditionState.Met => "Conditions met",
        SpecificationConditionState.Manual => "No executable conditions; follow by review",
        SpecificationConditionState.Blocked => "Path blocked by its conditions",
        _ => "Path conditions unknown",
    };
}

/// <summary>The state of one path condition and the text describing it.</summary>
public sealed record SpecificationConditionResult(SpecificationConditionState State, string Description);

/// <summary>An outgoing path, the title of the step it leads to and, where it was evaluated in a rehearsal, its guard.</summary>
public sealed record SpecificationFlowPath(SpecificationFlowTransition Transition, string Target, SpecificationGuardResult? Guard = null)
{
    /// <summary>Only an evaluated path whose guard allows it may be followed.</summary>
    public bool CanFollow => Guard?.CanFollow == true;
}

/// <summary>A followed path of another track that can send a signal: the track, the sending visit and the path.</summary>
public sealed record SpecificationSignalSourceChoice(string TrackId, int VisitIndex, string? PathId, string Label);

/// <summary>One track's row of timeline cards.</summary>
public sealed record SpecificationScenarioTimelineRow(string TrackId, string Title, IReadOnlyList<SpecificationScenarioTimelineCard> Cards);
