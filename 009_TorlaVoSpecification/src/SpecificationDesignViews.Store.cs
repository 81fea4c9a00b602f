/*
 * Checks saved design views before they are used. Read loads the views artifact of a snapshot and
 * validates it against the snapshot's root. Validate walks the walkthroughs, energy budget, power
 * rails, signal chains and scenarios in turn, throwing ArgumentException at the first breach.
 * Scenario validation reuses the views check by wrapping the scenario's own flows and energy in a
 * temporary views record with no scenarios, so the recursion stops after one level.
 */
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Specification;

public sealed partial record SpecificationDesignViews
{
    /// <summary>
    /// Preparation-artifact domain under which the views are stored and read.
    /// </summary>
    private const string DomainId = "specification-design-views";

    /// <summary>Reads the saved design views of a snapshot, or null when none were saved.</summary>
    public static SpecificationDesignViews? Read(SpecificationSnapshot snapshot)
    {
        var views = SpecificationPreparationArtifacts.Read<SpecificationDesignViews>(snapshot, DomainId);
        // A null result means no views were saved and is returned unchecked; saved views are
        // validated before any caller sees them.
        views?.Validate(snapshot.Root);
        return views;
    }

    /// <summary>
    /// Checks the views against a revision: distinct bounded identities, walkthrough paths between
    /// their own steps with valid conditions, nonnegative energy figures, links to live objects of
    /// the revision, and scenarios that are valid and rehearsed against these views.
    /// </summary>
    public void Validate(DesignRevisionRoot root)
    {
        ArgumentNullException.ThrowIfNull(root);
        if (SchemaId != "torlavo.specification.design-views" || SchemaVersion != "v1")
            throw new ArgumentException("Unsupported design views.");
        // Every link target must be among the revision's live stable ids, compared as ordinal
        // strings.
        var live = root.EnumerateLiveStableIds().Select(id => id.ToString()).ToHashSet(StringComparer.Ordinal);
        void Links(IReadOnlyList<string> ids)
        {
            // For example, a step linking the same id twice, or linking an id not live in this
            // revision, fails here; a null list fails too.
            if (ids is null || ids.Count > 128 || ids.Distinct(StringComparer.Ordinal).Count() != ids.Count || ids.Any(id => !live.Contains(id)))
                throw new ArgumentException("Link each view item to at most 128 distinct objects of this specification.");
        }
        static void Distinct(IEnumerable<string> ids, string what)
        {
            var values = ids.ToArray();
            // Identities are compared ordinally, so "A" and "a" count as distinct; blank ids and
            // ids over 100 characters fail.
            if (values.Any(string.IsNullOrWhiteSpace) || values.Any(id => id.Length > 100) ||
                values.Distinct(StringComparer.Ordinal).Count() != values.Length)
                throw new ArgumentException($"Each {what} needs a distinct identity.");
        }
        if (Flows is not { Count: >= 1 and <= 64 }) throw new ArgumentException("Keep 1 to 64 walkthroughs.");
        Distinct(Flows.Select(flow => flow.Id), "walkthrough");
        foreach (var flow in Flows)
        {
            if (string.IsNullOrWhiteSpace(flow.Title) || flow.Steps is not { Count: >= 1 and <= 128 } || flow.Transitions is null)
                throw new ArgumentException("Every walkthrough needs a title and 1 to 128 steps.");
            Distinct(flow.Steps.Select(step => step.Id), "step");
            Distinct(flow.Transitions.Select(path => path.Id), "path");
            // A path whose From or To names no step of the same walkthrough is rejected.
            if (flow.Transitions.Any(path => flow.Steps.All(step => step.Id != path.From) || flow.Steps.All(step => step.Id != path.To)))
                throw new ArgumentException("Every path must connect steps of its own walkthrough.");
            foreach (var step in flow.Steps) Links(step.RelatedObjectIds);
            SpecificationFlowConditions.Validate(flow);
        }
        // Checked before Loads is enumerated below, so a missing budget gives this message rather
        // than a null dereference.
        if (Energy?.Loads is null) throw new ArgumentException("The design views need an energy budget.");
        Distinct(Energy.Loads.Select(load => load.Id), "load");
        if (Energy.WindowHours < 0 || Energy.UsableSourceEnergyMwh < 0 ||
            Energy.Loads.Any(load => load.SourcePowerMw < 0 || load.ActiveHours < 0))
            throw new ArgumentException("Energy figures must be nonnegative or unknown.");
        foreach (var load in Energy.Loads)
        {
            Links(load.RelatedObjectIds);
            SpecificationOperatingModes.ValidateGroup(load.ExclusiveModeGroup);
        }
        // The estimate's result is discarded; the call is made so that whatever it throws for a
        // rail stops validation.
        foreach (var rail in PowerRails ?? []) { Links(rail.RelatedObjectIds); SpecificationPowerRailEstimate.Calculate(rail, "Active"); }
        foreach (var chain in AnalogChains ?? []) Links(chain.RelatedObjectIds);
        // Missing optional lists count as empty and pass.
        Distinct((PowerRails ?? []).Select(rail => rail.Id), "power rail");
        Distinct((AnalogChains ?? []).Select(chain => chain.Id), "signal chain");
        Distinct((Scenarios ?? []).Select(scenario => scenario.Id), "scenario");
        foreach (var scenario in Scenarios ?? [])
        {
            scenario.Validate(root);
            // Validate runs first, so InputsMatch compares only a well-formed scenario against
            // these views.
            if (!scenario.InputsMatch(this))
                throw new ArgumentException("Every saved scenario must be rehearsed against the saved walkthroughs and energy budget.");
        }
    }
}

public sealed partial record SpecificationBehaviorScenario
{
    /// <summary>Checks the scenario's walkthroughs, visits and signals against a revision.</summary>
    public void Validate(DesignRevisionRoot root)
    {
        ArgumentNullException.ThrowIfNull(root);
        if (string.IsNullOrWhiteSpace(Title) || Title.Length > 240 || ExpectedOutcome is null || ExpectedOutcome.Length > 8000 ||
            Assumptions is null || Assumptions.Length > 8000)
            throw new ArgumentException("Name the scenario and keep its outcome and assumptions within 8,000 characters.");
        // Scenarios is null here, so this nested Validate checks the scenario's flows and energy
        // without recursing into scenarios again.
        new SpecificationDesignViews("torlavo.specification.design-views", "v1",
            [Flow, .. (ParallelTracks ?? []).Select(track => track.Flow).DistinctBy(flow => flow.Id)], Energy, null, null, null).Validate(root);
        // The instance is discarded; only constructing it from this scenario matters.
        _ = new SpecificationScenarioSignals(this);
    }
}
