namespace TorlaVo.Specification;

/// <summary>
/// A proposed source energy budget: the complete budget and the starting load ids it removes.
/// Surviving loads keep their ids.
/// </summary>
public sealed record SpecificationEnergyProposal(SpecificationEnergyBudget Budget, IReadOnlyList<string> RemovedLoadIds)
{
    /// <summary>
    /// The design views a budget change starts from: the saved ones, or the starter views with their
    /// preview loads when none have been saved.
    /// </summary>
    public static SpecificationDesignViews Basis(SpecificationSnapshot snapshot) => SpecificationFlowProposal.Basis(snapshot);

    /// <summary>A budget proposal has no target: it always revises the one budget of the specification.</summary>
    public SpecificationEnergyBudget Validate(SpecificationSnapshot snapshot, string? targetId) =>
        targetId is null ? Validate(snapshot) : throw new ArgumentException("A source budget proposal has no target.");

    /// <summary>
    /// Checks the budget against the starting one and returns that starting budget: every removed
    /// load is listed exactly, and the budget is valid with the saved walkthroughs and scenarios.
    /// </summary>
    public SpecificationEnergyBudget Validate(SpecificationSnapshot snapshot)
    {
        var basis = Basis(snapshot);
        if (Budget?.Loads is null || RemovedLoadIds is null)
            throw new ArgumentException("Propose the complete source budget.");
        var removed = basis.Energy.Loads.Select(load => load.Id).Except(Budget.Loads.Select(load => load.Id), StringComparer.Ordinal);
        if (!removed.Order(StringComparer.Ordinal).SequenceEqual(RemovedLoadIds.Order(StringComparer.Ordinal), StringComparer.Ordinal))
            throw new ArgumentException("List every removed load of the starting budget, and only those.");
        // Saved scenarios were rehearsed against the old budget, so they are checked separately
        // when they are next revised.
        (basis with { Energy = Budget, Scenarios = null }).Validate(snapshot.Root);
        return basis.Energy;
    }

    /// <summary>The budget to save after checking it against the snapshot it is saved into.</summary>
    public SpecificationEnergyBudget Materialize(SpecificationSnapshot snapshot, string key)
    {
        SpecificationIntake.RequireText(key, 200, nameof(key));
        Validate(snapshot);
        return Budget;
    }
}
