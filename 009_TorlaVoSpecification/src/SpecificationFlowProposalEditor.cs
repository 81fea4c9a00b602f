using System.Text.Json;

namespace TorlaVo.Specification;

/// <summary>
/// Reviews a proposed walkthrough in the visual editor before it is accepted. The editor shows the
/// proposed walkthrough alone; any change to it withdraws the review.
/// </summary>
public sealed class SpecificationFlowProposalEditor : SpecificationViewForm
{
    private readonly SpecificationSnapshot _snapshot;
    private readonly SpecificationIntakeSuggestion _suggestion;
    private readonly SpecificationFlow? _prior;
    private string? _lastInputs;
    private bool _reviewed;

    public SpecificationFlowProposalEditor(SpecificationSnapshot snapshot, SpecificationIntakeSuggestion suggestion)
    {
        _snapshot = snapshot;
        _suggestion = suggestion;
        var proposal = suggestion.Flow ?? throw new ArgumentException("Choose a walkthrough proposal.", nameof(suggestion));
        _prior = proposal.Validate(snapshot, suggestion.Kind, suggestion.TargetId, suggestion.Text);
        Views = new SpecificationDesignViewEditor(snapshot,
            SpecificationFlowProposal.Basis(snapshot) with { Flows = [proposal.Materialize(_prior, "review")] });
        _lastInputs = ReadInputs();
        Views.PropertyChanged += (_, _) =>
        {
            var inputs = ReadInputs();
            if (inputs == _lastInputs) return;
            _lastInputs = inputs;
            Reviewed = false;
            Changed(nameof(Title));
        };
    }

    public SpecificationDesignViewEditor Views { get; }
    public SpecificationFlowEditor Flow => Views.Flows.Single();

    public string Title
    {
        get => Flow.Title;
        set => Flow.Title = value;
    }

    public string Previous => _prior is null
        ? "New walkthrough"
        : $"{_prior.Title}: {_prior.Steps.Count} steps, {_prior.Transitions.Count} paths. {_prior.Purpose}";

    public bool Reviewed { get => _reviewed; set => Set(ref _reviewed, value); }

    /// <summary>
    /// The reviewed proposal, listing every saved step, path, input and path condition the edit
    /// removed, checked again against the snapshot under the edited title.
    /// </summary>
    public SpecificationFlowProposal Build()
    {
        if (!Reviewed) throw new InvalidOperationException("Review the walkthrough's steps, paths, conditions and removals before accepting.");
        var flow = Views.Build().Flows.Single();
        var proposal = _prior is null
            ? new SpecificationFlowProposal(flow, [], [])
            : new SpecificationFlowProposal(flow,
                _prior.Steps.Select(step => step.Id).Except(flow.Steps.Select(step => step.Id), StringComparer.Ordinal).ToArray(),
                _prior.Transitions.Select(path => path.Id).Except(flow.Transitions.Select(path => path.Id), StringComparer.Ordinal).ToArray(),
                (_prior.Inputs ?? []).Select(input => input.Id).Except((flow.Inputs ?? []).Select(input => input.Id), StringComparer.Ordinal).ToArray(),
                _prior.Transitions.Where(path => flow.Transitions.Any(next => next.Id == path.Id))
                    .SelectMany(path => (path.Conditions ?? [])
                        .Where(condition => (flow.Transitions.Single(next => next.Id == path.Id).Conditions ?? []).All(next => next.Id != condition.Id))
                        .Select(condition => new SpecificationRemovedCondition(path.Id, condition.Id))).ToArray());
        proposal.Validate(_snapshot, _suggestion.Kind, _suggestion.TargetId, Title);
        return proposal;
    }

    private SpecificationFlow? TryBuild()
    {
        try { return Views.Build().Flows.Single(); }
        catch (Exception exception) when (exception is ArgumentException or FormatException) { return null; }
    }

    /// <summary>Inputs that cannot be built yet compare as null, so moving between unbuildable states keeps the review.</summary>
    private string? ReadInputs()
    {
        var flow = TryBuild();
        return flow is null ? null : JsonSerializer.Serialize(flow);
    }
}

/// <summary>A CAD observation a suggestion cites, offered to keep or drop as a source link of the accepted intent.</summary>
public sealed class SpecificationCadSuggestionSource : SpecificationViewForm
{
    private bool _include = true;

    public SpecificationCadSuggestionSource(SpecificationCadObservation observation) => Observation = observation;

    public SpecificationCadObservation Observation { get; }
    public string Key => Observation.Key;
    public bool Include { get => _include; set => Set(ref _include, value); }
}
