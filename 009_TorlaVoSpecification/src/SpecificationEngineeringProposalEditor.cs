/*
 * Edits an engineering budget proposal taken from an intake suggestion, using a power-rail editor,
 * an analog-chain editor, or both, over the validated prior proposal. Each editor's property
 * changes go to one handler, which compares a JSON serialization of their content with the last
 * one seen. On a real change it clears the review flag and raises change notices for the derived
 * views. Changes compares the prior proposal with a freshly built one, and Build refuses to run
 * until Reviewed is set, then records removed analog stage ids and validates the result against
 * the snapshot.
 */
using System.Text.Json;

namespace TorlaVo.Specification;

public sealed class SpecificationEngineeringProposalEditor : SpecificationViewForm
{
    private readonly SpecificationSnapshot _snapshot;

    private readonly SpecificationIntakeSuggestion _suggestion;

    private readonly SpecificationEngineeringProposal _prior;

    private string _lastInputs;

    private bool _reviewed;

    public SpecificationEngineeringProposalEditor(SpecificationSnapshot snapshot, SpecificationIntakeSuggestion suggestion)
    {
        _snapshot = snapshot;
        _suggestion = suggestion;
        // A suggestion without an engineering proposal is rejected here; the validated copy
        // becomes the baseline for Previous, Changes and removed stages.
        SpecificationEngineeringProposal engineering = suggestion.Engineering ?? throw new ArgumentException("Choose a budget proposal.");
        _prior = engineering.Validate(snapshot, suggestion.Kind, suggestion.TargetId, suggestion.Text);
        IReadOnlyList<SpecificationNode> requirements = new SpecificationNavigation(snapshot).Nodes;
        SpecificationPowerRail? rail = engineering.Rail;
        if (rail != null)
        {
            Rail = new SpecificationPowerRailEditor(rail, requirements);
            Rail.PropertyChanged += delegate { ChangedInputs(); };
        }
        SpecificationAnalogChain? analog = engineering.Analog;
        if (analog != null)
        {
            Analog = new SpecificationAnalogEditor(analog, requirements);
            Analog.PropertyChanged += delegate { ChangedInputs(); };
        }

        // Taken after both editors exist, so the first edit is compared against the starting
        // content.
        _lastInputs = Inputs();
    }

    public SpecificationPowerRailEditor? Rail { get; }

    public SpecificationAnalogEditor? Analog { get; }

    public string Title
    {
        // Falls back to the analog editor when there is no rail editor.
        get => Rail?.Title ?? Analog!.Title;
        set
        {
            if (Rail != null)
            {
                Rail.Title = value;
                return;
            }
            Analog!.Title = value;
        }
    }

    public string Previous => _prior.Rail?.Title ?? _prior.Analog?.Title ?? "New exploratory budget";

    /// <summary>
    /// A prior proposal holding either part counts as a revision of an existing budget.
    /// </summary>
    public bool IsRevision => _prior.Rail != null || _prior.Analog != null;

    public IReadOnlyList<SpecificationEngineeringChange> Changes
    {
        get
        {
            try
            {
                return SpecificationEngineeringComparison.Compare(
                    _prior,
                    new SpecificationEngineeringProposal(Rail?.Build(), Analog?.Build(), []));
            }
            catch (Exception exception) when (exception is ArgumentException || exception is FormatException)
            {
                // Build or comparison errors from bad inputs show up as a single change row
                // carrying the message, rather than escaping to the view.
                return [new SpecificationEngineeringChange("Inputs need correction", "Saved allocation", exception.Message)];
            }
        }
    }

    public string StartingViewsNote => SpecificationDesignViews.Read(_snapshot) == null
        ? "This first budget also saves the starter walkthroughs as draft intent: " + string.Join(", ", SpecificationEnergyProposal.Basis(_snapshot).Flows.Select(flow => flow.Title)) + "."
        : "";

    /// <summary>
    /// Prior stages whose id matches no current point are listed; with prior stages A and B and
    /// only point A left, this yields "Remove amplifier: " plus B's title.
    /// </summary>
    public IEnumerable<string> RemovedStages => _prior.Analog?.Stages.Where(stage => Analog!.Points.All(point => point.Id != stage.Id)).Select(stage => "Remove amplifier: " + stage.Title) ?? [];

    public bool Reviewed
    {
        get => _reviewed;
        set => Set(ref _reviewed, value);
    }

    private string Inputs() => JsonSerializer.Serialize(new { rail = Rail?.Content, analog = Analog?.Content });

    private void ChangedInputs()
    {
        var inputs = Inputs();
        // Notifications that leave the serialized content unchanged keep the review flag as it is.
        if (inputs == _lastInputs)
            return;
        _lastInputs = inputs;
        Reviewed = false;
        Changed(nameof(Title));
        Changed(nameof(RemovedStages));
        Changed(nameof(Changes));
    }

    public SpecificationEngineeringProposal Build()
    {
        if (!Reviewed)
            throw new InvalidOperationException("Review the budget inputs, units, assumptions, linked intent and removed stages before accepting.");
        var analog = Analog?.Build();
        var value = new SpecificationEngineeringProposal(
            Rail?.Build(),
            analog,
            (_prior.Analog?.Stages ?? [])
            .Select(stage => stage.Id)
            .Except((analog?.Stages ?? []).Select(stage => stage.Id), StringComparer.Ordinal)
            .ToArray());
        // Validated with the current title; the return value is ignored, so only a thrown error
        // stops the result from being returned.
        value.Validate(_snapshot, _suggestion.Kind, _suggestion.TargetId, Title);
        return value;
    }
}
