using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>
/// Every identity a package has created: the active bindings, the tombstones of deleted ones and
/// the supersession edges between them. An id appears at most once across bindings and tombstones.
/// </summary>
public sealed record IdentityRegistry : ExtensibleDesignRecord
{
    [JsonConstructor]
    public IdentityRegistry(
        string schemaId,
        string schemaVersion,
        PackageId packageId,
        IReadOnlyList<IdentityBinding>? activeBindings = null,
        IReadOnlyList<IdentityTombstone>? tombstones = null,
        IReadOnlyList<IdentitySupersessionEdge>? supersessionEdges = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!packageId.IsKnown) throw new ArgumentException("Registry package ID must be known.", nameof(packageId));
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        PackageId = packageId;
        ActiveBindings = ContractPrimitives.Freeze(activeBindings);
        Tombstones = ContractPrimitives.Freeze(tombstones);
        SupersessionEdges = ContractPrimitives.Freeze(supersessionEdges);

        var ids = ActiveBindings.Select(binding => binding.Id).Concat(Tombstones.Select(tombstone => tombstone.Binding.Id));
        if (ids.GroupBy(id => id).Any(group => group.Count() > 1))
            throw new DesignContractException(DesignContractError.Conflict, "An identity is registered more than once.");
    }

    public string SchemaId { get; }

    public string SchemaVersion { get; }

    public PackageId PackageId { get; }

    public IReadOnlyList<IdentityBinding> ActiveBindings { get; }

    public IReadOnlyList<IdentityTombstone> Tombstones { get; }

    public IReadOnlyList<IdentitySupersessionEdge> SupersessionEdges { get; }

    /// <summary>Returns a registry with the binding added to the active bindings.</summary>
    /// <exception cref="DesignContractException">Thrown when the id is already active or tombstoned.</exception>
    public IdentityRegistry Register(IdentityBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (IsOccupied(binding.Id))
            throw new DesignContractException(DesignContractError.Conflict, $"Identity {binding.Id} is already registered.");
        return new IdentityRegistry(SchemaId, SchemaVersion, PackageId, [.. ActiveBindings, binding], Tombstones, SupersessionEdges, ExtensionData);
    }

    /// <summary>
    /// Returns a registry in which the identity is retired: its binding leaves the active bindings
    /// and stays as a tombstone, so the id can never be created again.
    /// </summary>
    /// <exception cref="DesignContractException">Thrown with NotFound when the id is not active.</exception>
    public IdentityRegistry Remove(StableDesignId id)
    {
        var binding = ActiveBindings.SingleOrDefault(value => value.Id == id)
            ?? throw new DesignContractException(DesignContractError.NotFound, $"Identity {id} is not active.");
        return new IdentityRegistry(SchemaId, SchemaVersion, PackageId,
            [.. ActiveBindings.Where(value => value.Id != id)], [.. Tombstones, new IdentityTombstone(binding)],
            SupersessionEdges, ExtensionData);
    }

    /// <summary>
    /// Retires the identity as <see cref="Remove(StableDesignId)"/> does and records that the
    /// given identity supersedes it.
    /// </summary>
    public IdentityRegistry Remove(StableDesignId id, StableDesignId supersedingId)
    {
        var removed = Remove(id);
        return new IdentityRegistry(SchemaId, SchemaVersion, PackageId, removed.ActiveBindings, removed.Tombstones,
            [.. SupersessionEdges, new IdentitySupersessionEdge(id, supersedingId)], ExtensionData);
    }

    /// <summary>True when the id is active or tombstoned.</summary>
    public bool IsOccupied(StableDesignId id) =>
        ActiveBindings.Any(binding => binding.Id == id) || Tombstones.Any(tombstone => tombstone.Binding.Id == id);
}
