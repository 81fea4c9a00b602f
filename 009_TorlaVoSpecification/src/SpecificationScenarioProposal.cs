namespace TorlaVo.Specification;

/// <summary>A parallel track of a proposed scenario: its local id, label, start time (null when unknown), the saved walkthrough it follows and its visits.</summary>
public sealed record SpecificationScenarioTrackProposal(
    string Id,
    string Title,
    decimal? StartSeconds,
    string FlowId,
    IReadOnlyList<SpecificationScenarioVisit> Visits);

/// <summary>
/// A proposed operating scenario over the saved walkthroughs and energy budget: the main
/// walkthrough and its visits, parallel tracks, signals between tracks, the expected outcome and
/// assumptions, and the saved tracks a revision removes. It references saved inputs only and cannot
/// change them.
/// </summary>
public sealed record SpecificationScenarioProposal(
    string FlowId,
    IReadOnlyList<SpecificationScenarioVisit> Visits,
    string ExpectedOutcome,
    string Assumptions,
    IReadOnlyList<SpecificationScenarioTrackProposal>? ParallelTracks,
    IReadOnlyList<SpecificationScenarioSignal>? Signals,
    IReadOnlyList<string> RemovedTrackIds)
{
    /// <summary>The proposal that rebuilds a rehearsed scenario, listing the prior scenario's tracks it no longer has.</summary>
    public static SpecificationScenarioProposal From(SpecificationBehaviorScenario scenario, SpecificationBehaviorScenario? prior) => new(
        scenario.Flow.Id, scenario.Visits, scenario.ExpectedOutcome, scenario.Assumptions,
        scenario.ParallelTracks?.Select(track => new SpecificationScenarioTrackProposal(track.Id, track.Title, track.StartSeconds, track.Flow.Id, track.Visits)).ToArray(),
        scenario.Signals,
        (prior?.ParallelTracks ?? []).Select(track => track.Id)
            .Except((scenario.ParallelTracks ?? []).Select(track => track.Id), StringComparer.Ordinal).ToArray());

    /// <summary>Checks the proposal for its suggestion and returns the scenario it would save.</summary>
    public SpecificationBehaviorScenario Validate(SpecificationSnapshot snapshot, string kind, string? targetId, string text) =>
        Materialize(snapshot, kind, targetId, text, "review");

    /// <summary>
    /// The scenario to save, built over the saved walkthroughs and energy budget. A new scenario
    /// gets an id derived from the edit key and counts against the limit of sixteen; a revision keeps
    /// its id and lists exactly the saved tracks it removes. At most eight tracks of 128 visits each.
    /// </summary>
    public SpecificationBehaviorScenario Materialize(SpecificationSnapshot snapshot, string kind, string? targetId, string text, string key)
    {
        var views = SpecificationDesignViews.Read(snapshot)
            ?? throw new ArgumentException("Save the walkthroughs and source budget before proposing scenarios.");
        var saved = views.Scenarios ?? [];
        SpecificationBehaviorScenario? prior = kind switch
        {
            "add-scenario" when targetId is null => saved.Count < 16 ? null
                : throw new ArgumentException("Keep at most sixteen saved scenarios."),
            "revise-scenario" => saved.SingleOrDefault(scenario => scenario.Id == targetId)
                ?? throw new ArgumentException("Revise an exact saved scenario."),
            _ => throw new ArgumentException("Propose a new scenario without a target or revise a saved one.")
        };
        var tracks = ParallelTracks ?? [];
        if (Visits is null || RemovedTrackIds is null || tracks.Count > 7 || Visits.Count > 128 || tracks.Any(track => track.Visits is null || track.Visits.Count > 128))
            throw new ArgumentException("Keep up to eight tracks of 128 visits each.");
        var removed = (prior?.ParallelTracks ?? []).Select(track => track.Id).Except(tracks.Select(track => track.Id), StringComparer.Ordinal);
        if (!removed.Order(StringComparer.Ordinal).SequenceEqual(RemovedTrackIds.Order(StringComparer.Ordinal), StringComparer.Ordinal))
            throw new ArgumentException("List every removed track of the saved scenario, and only those.");
        SpecificationFlow Flow(string id) => views.Flows.SingleOrDefault(flow => flow.Id == id)
            ?? throw new ArgumentException("Reference only saved walkthroughs.");
        var loads = views.Energy.Loads.Select(load => load.Id).ToHashSet(StringComparer.Ordinal);
        if (Visits.Concat(tracks.SelectMany(track => track.Visits)).Any(visit => visit.LoadIds?.Any(id => !loads.Contains(id)) == true))
            throw new ArgumentException("Reference only loads of the saved source budget.");
        var scenario = new SpecificationBehaviorScenario(prior?.Id ?? SpecificationFlowProposal.LocalId("scenario", key), text,
            Flow(FlowId), views.Energy, Visits, ExpectedOutcome, Assumptions)
        {
            ParallelTracks = ParallelTracks?.Select(track => new SpecificationScenarioTrack(track.Id, track.Title, track.StartSeconds, Flow(track.FlowId), track.Visits)).ToArray(),
            Signals = Signals
        };
        scenario.Validate(snapshot.Root);
        return scenario;
    }
}
