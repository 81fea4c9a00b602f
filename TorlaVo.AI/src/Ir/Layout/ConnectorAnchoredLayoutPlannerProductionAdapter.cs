/*
 * Admits a production planner request only when it matches the exact Foundation invocation policy,
 * the compatibility-only capability, the compatibility choice vector and original placement with
 * no replay vectors. It then runs the base planner under the request's wiring mode and hands the
 * plan to the choice resolver. The two outer Execute overloads narrow into the third: the first
 * captures intent, and the second snapshots it and builds the planner closure. The third
 * validates, invokes and completes, and any mismatch throws InvalidOperationException before the
 * planner runs.
 */
using TorlaVo.AI.Ir.Intent;
using TorlaVo.Specification;

namespace TorlaVo.AI.Ir.Layout;

/// <summary>
/// Production adapter. The production planner keeps
/// <see cref="ConnectorAnchoredLayoutPlanner"/> as its one internal base
/// planner, and no occurrence domain is supplied. If the request names any
/// forced choice, the adapter fails closed.
/// </summary>
internal static class ConnectorAnchoredLayoutPlannerProductionAdapter
{
    /// <summary>
    /// Hashed into CompatibilityCapability and compared ordinally during validation, so changing
    /// this string changes the capability identity.
    /// </summary>
    internal const string AdapterPolicyIdentity =
        "connector-anchored-layout-planner-production-adapter/v1";

    internal static readonly SchematicProductionPlannerCapabilitySnapshot
        CompatibilityCapability =
            new(AdapterPolicyIdentity, "connector-anchored-layout-planner/v1", []);

    /// <summary>
    /// Its planner policy and stable identities are the values a request's invocation policy must
    /// match exactly.
    /// </summary>
    private static readonly SchematicPlanBuildInvocationPolicySnapshot
        ExpectedFoundationInvocation =
            SchematicPlanExecutionPolicyFactory.CreateFoundation().BuildInvocation;

    internal static SchematicPlanBuildResult Execute(
        SchematicProductionPlannerRequest request,
        BoardDesign design,
        IPinGeometry geometry)
    {
        // Capture the design intent once at the request boundary.
        return Execute(request, design, geometry, SchematicCompiler.CaptureIntent());
    }

    internal static SchematicPlanBuildResult Execute(
        SchematicProductionPlannerRequest request,
        BoardDesign design,
        IPinGeometry geometry,
        ReconciledIntent? intent)
    {
        var capturedIntent = intent is null
            ? null : new ReconciledIntentSnapshot(intent).Value;

        // The planner is constructed inside the closure, so it runs only after validation and
        // within the wiring-mode scope opened by the third overload.
        return Execute(request, design, geometry,
            (capturedGeometry, capturedDesign) => new ConnectorAnchoredLayoutPlanner(
                capturedGeometry, capturedIntent, request.Realization.FeedPresentation).Plan(capturedDesign));
    }

    internal static SchematicPlanBuildResult Execute(
        SchematicProductionPlannerRequest request,
        BoardDesign design,
        IPinGeometry geometry,
        Func<IPinGeometry, BoardDesign, SchematicLayoutPlan> plannerInvocation)
    {
        // Request validation runs before the other null checks, so an invalid request is reported
        // even when design or geometry is null.
        ValidateCompatibilityRequest(request);
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(geometry);
        ArgumentNullException.ThrowIfNull(plannerInvocation);

        // The request's wiring mode scopes the planner invocation.
        SchematicLayoutPlan? basePlan;
        // The using block ends the wiring-mode scope as soon as the planner returns or throws, so
        // the mode does not extend over the resolver call.
        using (CostShaped.SchematicWiringModeContext.Enter(request.Realization.WiringMode))
        {
            basePlan = plannerInvocation(geometry, design);
        }
        // A null plan is turned into an exception rather than passed to the resolver.
        if (basePlan is null)
        {
            throw new InvalidOperationException(
                "The production base planner returned no complete plan.");
        }

        // The resolver performs final capability validation. Compatibility has
        // no valid occurrence coordinate, so this must remain byte-transparent
        // through SchematicPlanCompiler as well as the direct adapter surface.
        var resolver = new SchematicPlanChoiceResolver(request.Choices);
        return resolver.Complete(basePlan);
    }

    private static void ValidateCompatibilityRequest(SchematicProductionPlannerRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Recomputes the request hash first, so a request whose inputs changed after construction
        // is rejected before any field is compared.
        request.ThrowIfInputsChanged();

        SchematicPlanBuildInvocationPolicySnapshot invocation = request.InvocationPolicy;
        if (invocation.AuthorityClass !=
                SchematicPlanAuthorityClass.ProductionCandidate ||
            !invocation.PlannerPolicyIdentity.Equals(
                ExpectedFoundationInvocation.PlannerPolicyIdentity,
                StringComparison.Ordinal) ||
            !invocation.StableIdentity.Equals(
                ExpectedFoundationInvocation.StableIdentity,
                StringComparison.Ordinal))
        {
            throw InvalidRequest(
                "does not bind the exact Foundation planner invocation policy.");
        }

        SchematicProductionPlannerCapabilitySnapshot capability = request.Capability;
        // The capability must name this adapter, share the invocation's planner policy, match the
        // compatibility capability's identity and list no forced-choice domains.
        if (!capability.AdapterPolicyIdentity.Equals(
                AdapterPolicyIdentity, StringComparison.Ordinal) ||
            !capability.PlannerPolicyIdentity.Equals(
                invocation.PlannerPolicyIdentity, StringComparison.Ordinal) ||
            !capability.StableIdentity.Equals(
                CompatibilityCapability.StableIdentity,
                StringComparison.Ordinal) ||
            capability.SupportsForcedChoices ||
            !capability.ForcedChoiceDomainIdentities.IsEmpty)
        {
            throw InvalidRequest(
                "does not bind the exact compatibility-only production capability.");
        }

        // Both the compatibility flag and the stable identity must match
        // SchematicPlanChoiceVector.Compatibility.
        if (!request.Choices.IsCompatibility ||
            !request.Choices.StableIdentity.Equals(
                SchematicPlanChoiceVector.Compatibility.StableIdentity,
                StringComparison.Ordinal))
        {
            throw InvalidRequest(
                "requests a forced choice before any production occurrence domain is available.");
        }

        if (request.Realization.Repair != PlacementRepairMode.Original ||
            !request.Realization.ReplayVectors.IsEmpty)
        {
            throw InvalidRequest(
                "requests placement repair before any repair operator is available.");
        }
    }

    private static InvalidOperationException InvalidRequest(string reason)
    {
        return new InvalidOperationException(
            $"The production planner request {reason}");
    }
}
