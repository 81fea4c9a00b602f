/*
 * Lets a user edit a proposed behavior scenario before accepting it. The constructor validates the
 * suggestion's scenario and loads it as the only scenario in a design-view editor. It then watches
 * the rehearsal: each change to the built inputs clears the reviewed flag and refreshes the title
 * and removal lists. Build only succeeds once the user marks the current result as reviewed again.
 * Removals come from comparing the prior scenario that has the suggestion's target id against the
 * current rehearsal.
 */
using System.Text.Json;

namespace TorlaVo.Specification;

public sealed class SpecificationScenarioProposalEditor : SpecificationViewForm
{
    private readonly SpecificationSnapshot _snapshot;
    private readonly SpecificationIntakeSuggestion _suggestion;
    private readonly SpecificationBehaviorScenario? _prior;
    private string? _lastInputs;
    private bool _reviewed;

    public SpecificationScenarioProposalEditor(
        SpecificationSnapshot snapshot,
        SpecificationIntakeSuggestion suggestion)
    {
        _snapshot = snapshot;
        _suggestion = suggestion;
        // Throws when the suggestion carries no scenario proposal.
        var proposal = suggestion.Scenario ?? throw new ArgumentException("Choose a scenario proposal.", nameof(suggestion));
        var candidate = proposal.Validate(snapshot, suggestion.Kind, suggestion.TargetId, suggestion.Text);
        var views = SpecificationDesignViews.Read(snapshot);
        _prior = views.Scenarios?.SingleOrDefault(scenario => scenario.Id == suggestion.TargetId);
        // Replaces the saved scenarios with the candidate alone, so SavedScenarios.Single() below
        // finds exactly that one.
        Views = new SpecificationDesignViewEditor(snapshot, views with { Scenarios = [candidate] });
        Views.OpenScenario(Views.SavedScenarios.Single());
        Views.SelectedFlow = Views.Flows.Single(flow => flow.Id == candidate.Flow.Id);
        // Baseline for later comparisons; null when the rehearsal cannot yet be built.
        _lastInputs = ReadInputs();
        Rehearsal.PropertyChanged += (_, _) =>
        {
            var inputs = ReadInputs();
            // Property changes that leave the serialized build unchanged keep the reviewed state.
            if (inputs == _lastInputs)
            {
                return;
            }
            _lastInputs = inputs;
            Reviewed = false;
            Changed(nameof(Title));
            Changed(nameof(RemovedTracks));
            Changed(nameof(RemovedSignals));
        };
    }

    public SpecificationDesignViewEditor Views { get; }
    public SpecificationBehaviorRehearsal Rehearsal => Views.Rehearsal;

    public string Title
    {
        get => Rehearsal.Title;
        set => Rehearsal.Title = value;
    }

    /// <summary>
    /// For example, a prior with 4 main visits and two parallel tracks of 3 visits each shows "3
    /// tracks, 10 visits".
    /// </summary>
    public string Previous => _prior is null
        ? "New scenario"
        : $"{_prior.Title}: {1 + (_prior.ParallelTracks?.Count ?? 0)} tracks, {_prior.Visits.Count + (_prior.ParallelTracks ?? []).Sum(track => track.Visits.Count)} visits. {_prior.ExpectedOutcome}";
    public IEnumerable<string> RemovedTracks => (_prior?.ParallelTracks ?? []).Where(track => Rehearsal.Tracks.All(current => current.Id != track.Id))
        .Select(track => "Remove track: " + track.Title);
    public IEnumerable<string> RemovedSignals => (_prior?.Signals ?? []).Where(signal => Rehearsal.Signals.All(current => current.Signal.Id != signal.Id))
        .Select(signal => "Remove signal: " + signal.Title);
    public bool Reviewed { get => _reviewed; set => Set(ref _reviewed, value); }

    private string? ReadInputs()
    {
        // Build errors of these two kinds give null, so incomplete input does not throw inside the
        // change handler.
        try { return JsonSerializer.Serialize(Rehearsal.Build()); }
        catch (Exception exception) when (exception is ArgumentException or FormatException) { return null; }
    }

    public SpecificationScenarioProposal Build()
    {
        if (!Reviewed) throw new InvalidOperationException("Review the scenario's visits, timing, active loads, assumptions and removed tracks before accepting.");
        // Combines the rehearsal output with the prior scenario, then revalidates it against the
        // snapshot using the current title.
        var candidate = SpecificationScenarioProposal.From(Rehearsal.Build(), _prior);
        candidate.Validate(_snapshot, _suggestion.Kind, _suggestion.TargetId, Title);
        return candidate;
    }
}
