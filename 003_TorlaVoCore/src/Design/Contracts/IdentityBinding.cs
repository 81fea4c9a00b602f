using System.Text.Json;
using System.Text.Json.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>Registered identity: the stable id and the scope and key it was derived from.</summary>
public sealed record IdentityBinding : ExtensibleDesignRecord
{
    [JsonConstructor]
    public IdentityBinding(
        StableDesignId id,
        IdentityCreationScope creationScope,
        CreationKey creationKey,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown) throw new ArgumentException("A bound identity must be known.", nameof(id));
        if (!creationKey.IsKnown) throw new ArgumentException("A bound identity needs its creation key.", nameof(creationKey));
        Id = id;
        CreationScope = creationScope ?? throw new ArgumentNullException(nameof(creationScope));
        CreationKey = creationKey;
    }

    public StableDesignId Id { get; }

    public IdentityCreationScope CreationScope { get; }

    public CreationKey CreationKey { get; }

    /// <summary>Object kind, read from the id.</summary>
    [JsonIgnore]
    public string Kind => Id.Kind;

    public static IdentityBinding CreateDerived(StableDesignId id, IdentityCreationScope scope, CreationKey key) => new(id, scope, key);
}

/// <summary>Declared creation of a new identity: the kind, scope and key and the id they must derive.</summary>
public sealed record CreationBinding : ExtensibleDesignRecord
{
    [JsonConstructor]
    public CreationBinding(
        string kind,
        IdentityCreationScope creationScope,
        CreationKey creationKey,
        StableDesignId expectedDerivedId,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!creationKey.IsKnown || !expectedDerivedId.IsKnown) throw new ArgumentException("Creation key and expected id must be known.", nameof(expectedDerivedId));
        Kind = ContractPrimitives.RequireText(kind, nameof(kind));
        if (expectedDerivedId.Kind != Kind) throw new ArgumentException("The expected id must be of the declared kind.", nameof(expectedDerivedId));
        CreationScope = creationScope ?? throw new ArgumentNullException(nameof(creationScope));
        CreationKey = creationKey;
        ExpectedDerivedId = expectedDerivedId;
    }

    public string Kind { get; }

    public IdentityCreationScope CreationScope { get; }

    public CreationKey CreationKey { get; }

    public StableDesignId ExpectedDerivedId { get; }

    /// <summary>
    /// Checks that the registry belongs to the package, that kind, scope and key derive the
    /// expected id, and that the id is neither active nor tombstoned there yet.
    /// </summary>
    /// <exception cref="DesignContractException">Thrown when any check fails.</exception>
    public void ValidateForCreation(PackageId packageId, IdentityRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        if (registry.PackageId != packageId)
            throw new DesignContractException(DesignContractError.Invalid, "The identity registry belongs to another package.");
        if (StableIdDerivation.Derive(packageId, Kind, CreationScope, CreationKey) != ExpectedDerivedId)
            throw new DesignContractException(DesignContractError.Invalid, $"Creation key '{CreationKey}' does not derive {ExpectedDerivedId}.");
        if (registry.IsOccupied(ExpectedDerivedId))
            throw new DesignContractException(DesignContractError.Conflict, $"Identity {ExpectedDerivedId} already exists or was retired.");
    }
}
