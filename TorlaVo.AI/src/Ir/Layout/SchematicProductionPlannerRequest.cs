using System.Collections.Immutable;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Exact compatibility-only production capability offered by the current
/// adapter. It contains no forced-choice domains because the adapter does not
/// discover or invent production choice occurrences.
/// </summary>
internal sealed class SchematicProductionPlannerCapabilitySnapshot
{
    private const string IdentityPrefix =
        "schematic-production-planner-capability-sha256/v1:";

    internal SchematicProductionPlannerCapabilitySnapshot(
        string adapterPolicyIdentity,
        string plannerPolicyIdentity,
        IEnumerable<string> forcedChoiceDomainIdentities)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterPolicyIdentity);
        ArgumentException.ThrowIfNullOrWhiteSpace(plannerPolicyIdentity);
        ArgumentNullException.ThrowIfNull(forcedChoiceDomainIdentities);

        // Rejects blank and duplicate domains, then sorts ordinally, so the same set given in any
        // order yields the same identity.
        var domains = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string domain in forcedChoiceDomainIdentities)
        {
            if (string.IsNullOrWhiteSpace(domain))
            {
                throw new ArgumentException(
                    "A forced-choice domain identity cannot be null or whitespace.",
                    nameof(forcedChoiceDomainIdentities));
            }
            if (!seen.Add(domain))
            {
                throw new ArgumentException(
                    $"Duplicate forced-choice domain identity '{domain}'.",
                    nameof(forcedChoiceDomainIdentities));
            }
            domains.Add(domain);
        }
        // Ordinal sort keeps the hashed order independent of culture.
        domains.Sort(StringComparer.Ordinal);

        AdapterPolicyIdentity = adapterPolicyIdentity;
        PlannerPolicyIdentity = plannerPolicyIdentity;
        ForcedChoiceDomainIdentities = [.. domains];
        // The hash covers both policy identities, the domain count and every sorted domain.
        // Writing the count first keeps the domain list's bounds distinct from the fields around
        // it in the hash.
        StableIdentity = StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(AdapterPolicyIdentity);
            writer.Add(PlannerPolicyIdentity);
            writer.Add(ForcedChoiceDomainIdentities.Length);
            foreach (string domain in ForcedChoiceDomainIdentities)
            {
                writer.Add(domain);
            }
        });
    }

    internal string AdapterPolicyIdentity { get; }

    internal string PlannerPolicyIdentity { get; }

    /// <summary>
    /// Forced-choice occurrence domain identities, ordinally sorted.
    /// Empty means compatibility-only.
    /// </summary>
    internal ImmutableArray<string> ForcedChoiceDomainIdentities { get; }

    /// <summary>
    /// True whenever any domain was supplied; an empty list means compatibility-only.
    /// </summary>
    internal bool SupportsForcedChoices => !ForcedChoiceDomainIdentities.IsEmpty;

    internal string StableIdentity { get; }
}

/// <summary>
/// Bounded, identity-bearing input to the production adapter. Its only
/// authority is admitting an already supplied Foundation plan; it does not
/// contribute raw geometry, pin-side policy, realized output identity, or
/// repair behavior.
/// </summary>
internal sealed class SchematicProductionPlannerRequest
{
    private const string IdentityPrefix =
        "schematic-production-planner-request-sha256/v1:";

    internal SchematicProductionPlannerRequest(
        SchematicPlanBuildInvocationPolicySnapshot invocationPolicy,
        SchematicProductionPlannerCapabilitySnapshot capability,
        SchematicPlanChoiceVector choices,
        SchematicPlanRealizationPolicySnapshot? realization = null)
    {
        // A null realization alone is allowed and becomes the default selector.
        ArgumentNullException.ThrowIfNull(invocationPolicy);
        ArgumentNullException.ThrowIfNull(capability);
        ArgumentNullException.ThrowIfNull(choices);

        InvocationPolicy = invocationPolicy;
        Capability = capability;
        Choices = choices;
        Realization = realization ?? SchematicPlanRealizationPolicySnapshot.Default;
        // Captured once here and compared again by ThrowIfInputsChanged. A later change to any
        // part that feeds the hash then makes that check throw.
        StableIdentity = ComputeStableIdentity();
    }

    /// <summary>
    /// Builds the one request shape the production adapter accepts: the Foundation invocation, the
    /// compatibility capability and compatibility choices.
    /// </summary>
    internal static SchematicProductionPlannerRequest CreateCompatibility()
    {
        return CreateCompatibility(SchematicPlanRealizationPolicySnapshot.Default);
    }

    /// <summary>
    /// The exact compatibility construction plus an arbitrary resolved
    /// realization selector.
    /// </summary>
    internal static SchematicProductionPlannerRequest CreateCompatibility(
        SchematicPlanRealizationPolicySnapshot realization)
    {
        return new SchematicProductionPlannerRequest(
            SchematicPlanExecutionPolicyFactory.CreateFoundation().BuildInvocation,
            ConnectorAnchoredLayoutPlannerProductionAdapter.CompatibilityCapability,
            SchematicPlanChoiceVector.Compatibility,
            realization);
    }

    internal SchematicPlanBuildInvocationPolicySnapshot InvocationPolicy { get; }

    internal SchematicProductionPlannerCapabilitySnapshot Capability { get; }

    internal SchematicPlanChoiceVector Choices { get; }

    /// <summary>The realization selector.</summary>
    internal SchematicPlanRealizationPolicySnapshot Realization { get; }

    internal string StableIdentity { get; }

    /// <summary>
    /// Verifies that the request still matches the identity captured at
    /// construction.
    /// </summary>
    internal void ThrowIfInputsChanged()
    {
        // Ordinal comparison of the two hashes; any difference counts as a change.
        if (!StableIdentity.Equals(ComputeStableIdentity(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The production planner request inputs changed after capture.");
        }
    }

    private string ComputeStableIdentity()
    {
        return StableIdentityHash.Create(IdentityPrefix, writer =>
        {
            writer.Add(InvocationPolicy.StableIdentity);
            writer.Add(Capability.StableIdentity);
            writer.Add(Choices.StableIdentity);
            // Contributed only when non-default, so default requests keep
            // their identity bytes.
            if (!Realization.IsDefault)
            {
                writer.Add(Realization.StableIdentity);
            }
        });
    }
}
