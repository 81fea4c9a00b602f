/*
 * Checks a design change set against the current revision root before anything runs, using a fixed
 * list of executor registrations given at construction. The preflight indexes every live object of
 * the root by stable ID once. It then checks the set's own preconditions and walks the operations
 * in order: executor match, operation preconditions, expected creations, expected replacements and
 * targets. A set of created IDs is carried across operations so that later operations can target
 * what earlier ones create. The first failed check throws, and neither the root nor the registry
 * is changed.
 */
using System.Collections;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Changes;
using TorlaVo.Core.Design.Contracts;

namespace TorlaVo.Core.Design.Serialization;

/// <summary>An executor able to apply one operation kind in one version and payload schema.</summary>
public sealed record DesignOperationExecutorRegistration(
    string OperationKind,
    string OperationVersion,
    string PayloadSchemaId,
    string ExecutorId);

/// <summary>Says which identities an operation will create, instead of reading them from its payload.</summary>
public interface IDesignOperationCreationResolver
{
    /// <summary>
    /// When a resolver is passed to the preflight and returns a list, that list is used instead of
    /// scanning the payload. A null return falls back to the payload scan.
    /// </summary>
    IReadOnlyList<CreationBinding> ResolveCompleteExpectedCreations(DesignOperation operation, DesignRevisionRoot currentRoot);
}

/// <summary>Says which existing objects an operation will replace.</summary>
public interface IDesignOperationReplacementResolver
{
    /// <summary>
    /// The preflight has no separate parameter for this resolver. It is consulted only when the
    /// object passed as the creation resolver also implements this interface.
    /// </summary>
    IReadOnlyList<StableDesignId> ResolveCompleteExpectedReplacements(DesignOperation operation, DesignRevisionRoot currentRoot);
}

/// <summary>
/// The executors a transaction may use, and the preflight that checks a change set against the
/// current revision before anything is applied.
/// </summary>
public sealed class DesignOperationExecutorRegistry
{
    /// <summary>
    /// Matched by record value equality, so an operation needs an entry equal in all four strings.
    /// </summary>
    private readonly IReadOnlyList<DesignOperationExecutorRegistration> _registrations;

    /// <exception cref="ArgumentException">Thrown when one operation kind and version is registered twice.</exception>
    public DesignOperationExecutorRegistry(IEnumerable<DesignOperationExecutorRegistration> registrations)
    {
        ArgumentNullException.ThrowIfNull(registrations);
        // Materialized once so the input is enumerated a single time. Duplicates are found by kind
        // and version only, so two entries that differ just in schema or executor ID still throw.
        _registrations = registrations.ToArray();
        if (_registrations.GroupBy(value => (value.OperationKind, value.OperationVersion)).Any(group => group.Count() > 1))
            throw new ArgumentException("An operation kind and version can have only one executor.", nameof(registrations));
    }

    /// <summary>
    /// Checks, before execution, that the change set is sealed and executable; that every
    /// operation has a registered executor for its exact kind, version, payload schema and executor;
    /// that every precondition holds on the current root; that every identity the operations create
    /// derives correctly and is new; that every object to be replaced exists; and that every target
    /// exists or is created by this or an earlier operation of the set.
    /// </summary>
    /// <exception cref="DesignContractException">Thrown at the first check that fails.</exception>
    public void ValidateCompletePreflight(
        DesignChangeSet changeSet,
        DesignRevisionRoot currentRoot,
        IDesignOperationCreationResolver? creationResolver = null)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        ArgumentNullException.ThrowIfNull(currentRoot);
        if (!changeSet.IsExecutable)
            throw new DesignContractException(DesignContractError.Invalid, "The change set is not sealed or uses unsupported semantics.");

        // Preconditions of every operation are judged against this snapshot of the root as it is
        // now, not against the state after earlier operations of the set.
        var objects = IndexObjects(currentRoot);
        foreach (var precondition in changeSet.Preconditions) Require(precondition, currentRoot, objects);

        // Shared by all operations of the set, so an identity created by two operations, even in
        // different ones, is a conflict.
        var created = new HashSet<StableDesignId>();
        foreach (var operation in changeSet.Operations)
        {
            // Strings compare ordinally inside record equality, so a differing case in any of the
            // four values means no executor.
            if (!_registrations.Contains(new DesignOperationExecutorRegistration(
                    operation.OperationKind, operation.OperationVersion, operation.PayloadSchemaId, operation.ExecutorId)))
                throw new DesignContractException(DesignContractError.Invalid,
                    $"No executor is registered for {operation.OperationKind} {operation.OperationVersion}.");

            foreach (var precondition in operation.Preconditions) Require(precondition, currentRoot, objects);

            // The null-coalescing also covers a resolver that is present but returns null.
            var creations = creationResolver?.ResolveCompleteExpectedCreations(operation, currentRoot) ?? DeclaredCreations(operation.PayloadValue);
            foreach (var creation in creations)
            {
                creation.ValidateForCreation(currentRoot.PackageId, currentRoot.IdentityRegistry);
                // HashSet.Add returns false for an ID already seen, which is the
                // duplicate-creation case.
                if (!created.Add(creation.ExpectedDerivedId))
                    throw new DesignContractException(DesignContractError.Conflict, $"Identity {creation.ExpectedDerivedId} is created twice.");
            }

            if (creationResolver is IDesignOperationReplacementResolver replacementResolver)
            {
                foreach (var replaced in replacementResolver.ResolveCompleteExpectedReplacements(operation, currentRoot))
                {
                    // Only objects already in the root count here. An object created earlier in
                    // the same set cannot be the subject of a replacement.
                    if (!objects.ContainsKey(replaced))
                        throw new DesignContractException(DesignContractError.NotFound, $"Object {replaced} to be replaced does not exist.");
                }
            }

            foreach (var target in operation.TargetIds)
            {
                // Creations of this operation are already added above, so an operation may target
                // an identity it creates itself.
                if (!objects.ContainsKey(target) && !created.Contains(target))
                    throw new DesignContractException(DesignContractError.NotFound, $"Operation target {target} neither exists nor is created.");
            }
        }
    }

    private static void Require(DesignPrecondition precondition, DesignRevisionRoot root, IReadOnlyDictionary<StableDesignId, object> objects)
    {
        // An unknown kind throws Invalid, while a known kind that does not hold throws Conflict
        // below. For object-hash-equals, the indexed object's canonical JSON is hashed and
        // compared with StateHash. For endpoint-connection-equals, an endpoint in no net gives a
        // null net ID for the comparison.
        var holds = precondition.Kind switch
        {
            "object-absent" => precondition.ObjectId is { } id && !objects.ContainsKey(id),
            "object-hash-equals" => precondition.ObjectId is { } id && precondition.StateHash is { } hash &&
                                    objects.TryGetValue(id, out var value) && CanonicalDesignJson.ComputeHash(value) == hash.Value,
            "physical-hash-equals" => precondition.StateHash is { } hash && CanonicalDesignJson.ComputeHash(root.PhysicalDesignPlan) == hash.Value,
            "endpoint-connection-equals" => precondition.ObjectId is { } endpoint &&
                                            root.LogicalDesignGraph.Nets.SingleOrDefault(net => net.EndpointIds.Contains(endpoint))?.Id == precondition.ExpectedConnection,
            "no-connect-state-equals" => precondition.ObjectId is { } endpoint && NoConnectStateEquals(root, endpoint, precondition),
            "artifact-hash-equals" => precondition.TargetPath is { } path && precondition.ExpectedHash is { } expected &&
                                      Artifacts(root).Any(artifact => artifact.RelativePath == path && artifact.ContentHash == expected),
            _ => throw new DesignContractException(DesignContractError.Invalid, $"Precondition kind '{precondition.Kind}' is not supported.")
        };
        // The kind check runs only after the main check held and only when both ExpectedKind and
        // ObjectId are set. A mismatch then turns the result into a Conflict.
        if (holds && precondition.ExpectedKind is { } kind && precondition.ObjectId is { } subject && subject.Kind != kind)
            holds = false;
        if (!holds)
            throw new DesignContractException(DesignContractError.Conflict,
                $"Precondition '{precondition.Kind}' does not hold{(precondition.ObjectId is { } target ? " for " + target : "")}.");
    }

    private static bool NoConnectStateEquals(DesignRevisionRoot root, StableDesignId endpoint, DesignPrecondition precondition)
    {
        var intent = root.LogicalDesignGraph.NoConnects.SingleOrDefault(value => value.EndpointId == endpoint);
        // With an expected no-connect ID set, a missing intent gives null, which differs from that
        // ID, so the check fails before ExpectedEnabled is read.
        if (precondition.ExpectedNoConnectId is { } expectedId && intent?.Id != expectedId) return false;
        // Example: ExpectedEnabled null with ExpectedReason "x" and no intent compares null with
        // "x" and fails. With both null it holds whether or not an intent exists.
        return precondition.ExpectedEnabled switch
        {
            false => intent is null,
            true => intent is not null && (precondition.ExpectedReason is null || intent.Reason == precondition.ExpectedReason),
            null => precondition.ExpectedReason is null || intent?.Reason == precondition.ExpectedReason
        };
    }

    /// <summary>Creations an operation declares in its payload: every CreationBinding member or list of them.</summary>
    private static IEnumerable<CreationBinding> DeclaredCreations(object? payload)
    {
        // A null payload declares no creations.
        if (payload is null) yield break;
        // GetProperties with no flags returns public properties. Bindings nested inside other
        // objects are not found, only those held directly or in a top-level collection.
        foreach (var property in payload.GetType().GetProperties())
        {
            // Indexers are skipped because GetValue without index arguments would throw for them.
            if (property.GetIndexParameters().Length != 0) continue;
            switch (property.GetValue(payload))
            {
                case CreationBinding creation:
                    yield return creation;
                    break;
                // String is excluded since it enumerates as characters. Elements of other types in
                // a collection are dropped by OfType.
                case IEnumerable items and not string:
                    foreach (var item in items.OfType<CreationBinding>()) yield return item;
                    break;
            }
        }
    }

    /// <summary>Every artifact the root references directly.</summary>
    private static IEnumerable<ArtifactRef> Artifacts(DesignRevisionRoot root) =>
        root.DesignContract.DomainArtifacts.Select(value => value.Artifact)
            .Concat(root.AuthoritativeInputs.Select(value => value.Artifact))
            .Concat(root.GenerationPolicyInputs);

    /// <summary>Every live design object of the root by its stable ID.</summary>
    private static IReadOnlyDictionary<StableDesignId, object> IndexObjects(DesignRevisionRoot root)
    {
        var index = new Dictionary<StableDesignId, object>();
        // The indexer assignment overwrites, so when two collections share an ID the one added
        // later in this method is the object kept.
        void Add(StableDesignId id, object value) => index[id] = value;
        var contract = root.DesignContract;
        foreach (var value in contract.Requirements) Add(value.Id.Value, value);
        foreach (var value in contract.Assumptions) Add(value.Id.Value, value);
        foreach (var value in contract.Decisions) Add(value.Id.Value, value);
        foreach (var value in contract.DomainArtifacts) Add(value.Id.Value, value);
        var graph = root.LogicalDesignGraph;
        foreach (var value in graph.Modules) Add(value.Id.Value, value);
        foreach (var value in graph.Interfaces) Add(value.Id.Value, value);
        foreach (var value in graph.Ports) Add(value.Id.Value, value);
        foreach (var value in graph.Parts) Add(value.Id.Value, value);
        foreach (var value in graph.Pins) Add(value.Id.Value, value);
        foreach (var value in graph.Nets) Add(value.Id.Value, value);
        foreach (var value in graph.Rails) Add(value.Id.Value, value);
        foreach (var value in graph.Buses) Add(value.Id.Value, value);
        foreach (var value in graph.NoConnects) Add(value.Id.Value, value);
        foreach (var value in graph.DomainCrossings) Add(value.Id.Value, value);
        foreach (var value in graph.RequirementTraits) Add(value.Id.Value, value);
        foreach (var value in root.ConstraintSet.Constraints) Add(value.Id.Value, value);
        var physical = root.PhysicalDesignPlan;
        // The board setup is a single object rather than a collection, so it is added directly.
        Add(physical.BoardSetup.Id.Value, physical.BoardSetup);
        foreach (var value in physical.Regions) Add(value.Id.Value, value);
        foreach (var value in physical.Placements) Add(value.Id.Value, value);
        // The approved placement and routing plans are optional and indexed only when present, so
        // preconditions on them fail while they are absent.
        if (physical.ApprovedPlacementPlan is { } placementPlan) Add(placementPlan.Id.Value, placementPlan);
        foreach (var value in physical.RoutingIntents) Add(value.Id.Value, value);
        if (physical.ApprovedRoutingPlan is { } routingPlan) Add(routingPlan.Id.Value, routingPlan);
        foreach (var value in physical.Zones) Add(value.Id.Value, value);
        foreach (var value in root.TraceGraph.Edges) Add(value.Id.Value, value);
        // Authoritative inputs are added last, so they win over any earlier entry with the same
        // ID.
        foreach (var value in root.AuthoritativeInputs) Add(value.Id.Value, value);
        return index;
    }
}
