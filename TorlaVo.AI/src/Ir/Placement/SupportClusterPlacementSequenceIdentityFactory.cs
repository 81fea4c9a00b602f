using System;
using System.Collections.Generic;
using System.Linq;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Constraints;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Placement;

/// <summary>
/// Derives the complete initializer-owned placement identity set from explicit
/// source revision and geometry authority. No clock, process, transport,
/// maximum identifier, or storage location participates.
/// </summary>
internal static class SupportClusterPlacementSequenceIdentityFactory
{
    /// <summary>
    /// Every creation key starts with this prefix and then its role name, so keys built from
    /// identical inputs still differ between roles such as "plan" and "operation".
    /// </summary>
    private const string KeyPrefix = "support-cluster-placement-sequence";

    /// <summary>
    /// All argument checks throw ArgumentException before any key is built. After that, five role
    /// keys are made from the same five values (package, board plan, revision hash, board hash,
    /// constraint), and the IDs and the idempotency string come from those keys. The two creation
    /// bindings are checked against the registry only after they exist.
    /// </summary>
    internal static SupportClusterPlacementSequenceIdentity Create(
        DesignRevisionRoot currentRoot,
        DesignRevisionHash currentRevisionHash,
        ArtifactHash sourceBoardHash,
        DesignConstraintId requestedConstraintId)
    {
        // A null root is rejected before its PackageId is read, because that read would otherwise
        // fail.
        ArgumentNullException.ThrowIfNull(currentRoot);
        if (!currentRoot.PackageId.IsKnown)
        {
            throw new ArgumentException(
                "Current root package ID cannot be unknown.",
                nameof(currentRoot));
        }

        if (!currentRevisionHash.IsKnown)
        {
            throw new ArgumentException(
                "Current revision hash cannot be unknown.",
                nameof(currentRevisionHash));
        }

        // The canonical hash is computed again from the root itself. The supplied revision hash
        // must match it, so a hash that belongs to a different or edited root is rejected.
        ArtifactHash physicalRevisionHash =
            CanonicalDesignJson.ComputeHash(currentRoot);

        // The revision hash is compared through its Value, which is the ArtifactHash that the
        // canonical hash produces.
        if (physicalRevisionHash != currentRevisionHash.Value)
        {
            throw new ArgumentException(
                "Current revision hash must bind the exact supplied source root.",
                nameof(currentRevisionHash));
        }

        if (!sourceBoardHash.IsKnown)
        {
            throw new ArgumentException(
                "Source board hash cannot be unknown.",
                nameof(sourceBoardHash));
        }

        if (!requestedConstraintId.IsKnown)
        {
            throw new ArgumentException(
                "Requested constraint ID cannot be unknown.",
                nameof(requestedConstraintId));
        }

        // This scans the constraint set by ID. A constraint missing from this revision throws, so
        // keys are never built from a constraint that comes from elsewhere.
        if (!currentRoot.ConstraintSet.Constraints.Any(
                value => value.Id == requestedConstraintId))
        {
            throw new ArgumentException(
                "Requested constraint must belong to the current source revision.",
                nameof(requestedConstraintId));
        }

        PackageId packageId = currentRoot.PackageId;
        // The board-plan ID comes from the physical plan's board setup. It is checked for known
        // separately, because the root-level checks above do not cover it.
        DesignBoardPlanId boardPlanId =
            currentRoot.PhysicalDesignPlan.BoardSetup.Id;

        if (!boardPlanId.IsKnown)
        {
            throw new ArgumentException(
                "Current board-plan ID cannot be unknown.",
                nameof(currentRoot));
        }

        // Both bindings are later validated against this registry under this package ID. A
        // registry from another package would make that check meaningless.
        if (currentRoot.IdentityRegistry.PackageId != packageId)
        {
            throw new ArgumentException(
                "Current root and identity registry must belong to one package.",
                nameof(currentRoot));
        }

        // The placement plan is scoped under the board plan as its parent. The authoritative input
        // is scoped to the whole package.
        IdentityCreationScope objectScope =
            IdentityCreationScope.ForParent(boardPlanId.Value);

        IdentityCreationScope authorityScope =
            IdentityCreationScope.ForPackage(packageId);

        // The plan and input keys are kept in variables because each one is used twice, once to
        // derive the ID and once in its binding. The operation and change-set keys are each used
        // once, inline.
        CreationKey planKey = CreateKey(
            "plan",
            packageId,
            boardPlanId,
            currentRevisionHash,
            sourceBoardHash,
            requestedConstraintId);

        DesignPlacementPlanId placementPlanId =
            DesignPlacementPlanId.Derive(
                packageId,
                objectScope,
                planKey);

        // The binding holds the role name, the scope, the key and the derived ID, so the registry
        // can check the exact creation that is being claimed.
        CreationBinding placementPlanBinding =
            new(
                "placement-plan",
                objectScope,
                planKey,
                placementPlanId.Value);

        CreationKey inputKey = CreateKey(
            "plan-input",
            packageId,
            boardPlanId,
            currentRevisionHash,
            sourceBoardHash,
            requestedConstraintId);

        DesignAuthoritativeInputId authoritativeInputId =
            DesignAuthoritativeInputId.Derive(
                packageId,
                authorityScope,
                inputKey);

        CreationBinding authoritativeInputBinding =
            new(
                "authoritative-input",
                authorityScope,
                inputKey,
                authoritativeInputId.Value);

        DesignOperationId operationId =
            DesignOperationId.Derive(
                packageId,
                CreateKey(
                    "operation",
                    packageId,
                    boardPlanId,
                    currentRevisionHash,
                    sourceBoardHash,
                    requestedConstraintId));

        DesignChangeSetId changeSetId =
            DesignChangeSetId.Derive(
                packageId,
                CreateKey(
                    "change-set",
                    packageId,
                    boardPlanId,
                    currentRevisionHash,
                    sourceBoardHash,
                    requestedConstraintId));

        // The idempotency key is built from the same five inputs with its own role. It is kept as
        // the key's string form, not turned into a derived ID.
        string idempotencyKey = CreateKey(
            "idempotency",
            packageId,
            boardPlanId,
            currentRevisionHash,
            sourceBoardHash,
            requestedConstraintId).ToString();

        // Both bindings are validated against the root's identity registry before the result is
        // built. Validation happens after derivation, because a binding needs its derived ID.
        placementPlanBinding.ValidateForCreation(
            packageId,
            currentRoot.IdentityRegistry);

        authoritativeInputBinding.ValidateForCreation(
            packageId,
            currentRoot.IdentityRegistry);

        // The occupied set holds the IDs of active bindings and of tombstoned bindings together.
        StableDesignId[] occupiedIds =
            currentRoot.IdentityRegistry.ActiveBindings
                .Select(binding => binding.Id)
                .Concat(
                    currentRoot.IdentityRegistry.Tombstones
                        .Select(tombstone => tombstone.Binding.Id))
                .ToArray();

        // This is a lazy LINQ sequence over the source graph's parts. It is only enumerated when
        // the identity object consumes it.
        IEnumerable<DesignPartId> sourcePartIds =
            currentRoot.LogicalDesignGraph.Parts
                .Select(part => part.Id);

        return new SupportClusterPlacementSequenceIdentity(
            packageId,
            boardPlanId,
            currentRevisionHash,
            sourceBoardHash,
            requestedConstraintId,
            placementPlanId,
            placementPlanBinding,
            authoritativeInputBinding,
            operationId,
            changeSetId,
            idempotencyKey,
            sourcePartIds,
            occupiedIds);
    }

    private static CreationKey CreateKey(
        string role,
        PackageId packageId,
        DesignBoardPlanId boardPlanId,
        DesignRevisionHash currentRevisionHash,
        ArtifactHash sourceBoardHash,
        DesignConstraintId requestedConstraintId)
    {
        // Example: with role "plan", the final key reads
        // "support-cluster-placement-sequence-plan:v1:" followed by
        // package:boardPlan:revision:boardHash:constraint. Each part is taken in its string form.
        string material =
            $"{packageId}:" +
            $"{boardPlanId}:" +
            $"{currentRevisionHash}:" +
            $"{sourceBoardHash}:" +
            $"{requestedConstraintId}";

        return new CreationKey(
            $"{KeyPrefix}-{role}:v1:{material}");
    }
}
