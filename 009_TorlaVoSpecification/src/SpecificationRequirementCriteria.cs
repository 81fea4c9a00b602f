using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Requirements;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification;

/// <summary>
/// Proposed acceptance criteria of an added or revised requirement. A null acceptance method or
/// measurement keeps the existing intent; an empty method clears it, and a measurement with a null
/// input removes an existing numeric limit.
/// </summary>
public sealed record SpecificationRequirementCriteria(string? AcceptanceMethod, SpecificationMeasurementChange? Measurement)
{
    /// <summary>
    /// Checks the criteria against the requirement suggestion they belong to: the method stays
    /// within 4,000 characters, a numeric input uses a catalogued rule and unit with an ordered
    /// range that contains its nominal, a removal only targets a requirement that has a numeric
    /// limit, and CAD checks are reviewed separately.
    /// </summary>
    public void Validate(SpecificationSnapshot snapshot, SpecificationIntakeSuggestion suggestion)
    {
        if (suggestion.Kind is not ("add-requirement" or "revise-requirement"))
            throw new ArgumentException("Only requirement proposals carry acceptance criteria.");
        if (AcceptanceMethod?.Length > 4000)
            throw new ArgumentException("Acceptance methods are limited to 4000 characters.");
        if (Measurement is null) return;
        if (Measurement.CadCheck is not null)
            throw new ArgumentException("Choose CAD measurements in the requirement form after accepting its numeric limit.");
        var existing = suggestion.Kind == "revise-requirement"
            ? snapshot.Root.DesignContract.Requirements.SingleOrDefault(item => item.Id.ToString() == suggestion.TargetId)
            : null;
        if (Measurement.Input is not { } input)
        {
            if (existing is null || SpecificationMeasurement.Read(existing) is null)
                throw new ArgumentException("Only an existing numeric limit can be removed.");
            return;
        }
        var rule = RequirementSchemaCatalog.All.SingleOrDefault(item => item.SchemaId == input.RuleId)
            ?? throw new ArgumentException("Choose a supported numeric quantity.");
        if (rule.Units.All(unit => unit.Unit != input.Unit))
            throw new ArgumentException($"Choose a {rule.AnchorKey} unit.");
        SpecificationIntake.RequireText(input.Subject, 200, "Measured subject");
        SpecificationIntake.RequireText(input.Condition, 1000, "Measurement condition");
        if (input.Value is null && (input.Minimum is null || input.Maximum is null))
            throw new ArgumentException("Enter a nominal target or both ends of the range.");
        if ((input.Minimum is null) != (input.Maximum is null) || input.Minimum > input.Maximum ||
            (input.Value is { } value && input.Minimum is { } minimum && (value < minimum || value > input.Maximum)))
            throw new ArgumentException("Keep the nominal target inside an ordered range.");
    }
}

/// <summary>A requirement offered as the destination of a requirement proposal; an empty id keeps the proposed destination.</summary>
public sealed record SpecificationRequirementDestinationOption(string Id, string Label);

/// <summary>
/// The reviewer's choice to land a requirement proposal on another existing draft requirement,
/// with that requirement's hash when chosen and the reason. A null requirement keeps the proposal's
/// own destination.
/// </summary>
public sealed record SpecificationRequirementDestination(string? RequirementId, StateHash? RequirementHash, string Reason)
{
    /// <summary>
    /// The proposal as it applies with this destination: unchanged for the proposal's own
    /// destination, otherwise a revision of the chosen draft requirement, which must still have
    /// the hash it was chosen with.
    /// </summary>
    public SpecificationIntakeSuggestion Validate(SpecificationSnapshot snapshot, SpecificationIntakeSuggestion suggestion)
    {
        SpecificationIntake.RequireText(Reason, 2000, nameof(Reason));
        if (suggestion.Kind is not ("add-requirement" or "revise-requirement"))
            throw new ArgumentException("Only requirement proposals can change their destination.");
        if (RequirementId is null)
        {
            if (RequirementHash is not null) throw new ArgumentException("The proposed destination has no requirement hash.");
            return suggestion;
        }
        var requirement = snapshot.Root.DesignContract.Requirements.SingleOrDefault(item => item.Id.ToString() == RequirementId)
            ?? throw new ArgumentException("Choose an existing requirement as the destination.");
        if (requirement.LifecycleStatus != "draft" || RequirementId == suggestion.TargetId)
            throw new ArgumentException("Choose another draft requirement as the destination.");
        if (RequirementHash != new StateHash(CanonicalDesignJson.ComputeHash(requirement)))
            throw new InvalidDataException("The destination requirement changed. Choose it again from the current specification.");
        return suggestion with { Kind = "revise-requirement", TargetId = RequirementId };
    }
}
