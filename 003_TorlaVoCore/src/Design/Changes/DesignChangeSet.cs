using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Changes;

/// <summary>
/// Ordered operations that turn the base revision into its successor, with the impact they
/// declare, change-set-wide preconditions and the idempotency key of the edit. A sealed change set
/// carries the canonical hash of everything else (<see cref="DesignChangeSetHasher"/>).
/// </summary>
public sealed record DesignChangeSet : ExtensibleDesignRecord
{
    public const string ChangeSetSchemaId = "torlavo.design.change-set";

    [JsonConstructor]
    public DesignChangeSet(
        string schemaId,
        string schemaVersion,
        DesignChangeSetId id,
        DesignRevisionHash baseRevisionHash,
        IReadOnlyList<DesignOperation> operations,
        DesignImpactSet declaredImpactSet,
        IReadOnlyList<DesignPrecondition> preconditions,
        string idempotencyKey,
        DesignChangeSetHash? designChangeSetHash = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown) throw new ArgumentException("Change set ID must be known.", nameof(id));
        if (!baseRevisionHash.IsKnown) throw new ArgumentException("Base revision hash must be known.", nameof(baseRevisionHash));
        if (designChangeSetHash is { IsKnown: false }) throw new ArgumentException("A change set hash must be known.", nameof(designChangeSetHash));
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        Id = id;
        BaseRevisionHash = baseRevisionHash;
        Operations = ContractPrimitives.Freeze(operations ?? throw new ArgumentNullException(nameof(operations)));
        if (Operations.Any(operation => operation is null)) throw new ArgumentException("Operations cannot be null.", nameof(operations));
        if (Operations.Select(operation => operation.Id).Distinct().Count() != Operations.Count)
            throw new ArgumentException("Operation IDs must be unique within a change set.", nameof(operations));
        DeclaredImpactSet = declaredImpactSet ?? throw new ArgumentNullException(nameof(declaredImpactSet));
        Preconditions = ContractPrimitives.Freeze(preconditions);
        IdempotencyKey = ContractPrimitives.RequireText(idempotencyKey, nameof(idempotencyKey));
        DesignChangeSetHash = designChangeSetHash;
    }

    public string SchemaId { get; }

    public string SchemaVersion { get; }

    public DesignChangeSetId Id { get; }

    public DesignRevisionHash BaseRevisionHash { get; }

    public IReadOnlyList<DesignOperation> Operations { get; }

    public DesignImpactSet DeclaredImpactSet { get; }

    public IReadOnlyList<DesignPrecondition> Preconditions { get; }

    public string IdempotencyKey { get; }

    /// <summary>Canonical hash of the unsealed change set; null until <see cref="Seal"/>.</summary>
    public DesignChangeSetHash? DesignChangeSetHash { get; }

    /// <summary>
    /// True when the set is sealed with a matching hash, uses the change set schema in a version
    /// the operations allow, has at least one operation, and every operation is the v5 catalog's
    /// definition of its kind with no unknown members.
    /// </summary>
    [JsonIgnore]
    public bool IsExecutable =>
        DesignChangeSetHasher.Verify(this) &&
        SchemaId == ChangeSetSchemaId &&
        ExtensionData.Count == 0 &&
        Operations.Count > 0 &&
        Operations.All(operation =>
            operation.ExtensionData.Count == 0 &&
            string.CompareOrdinal(operation.OperationVersion, SchemaVersion) <= 0 &&
            OperationCatalogV5.Entries.Contains(new OperationCatalogEntry(
                operation.OperationKind, operation.OperationVersion, operation.PayloadSchemaId, operation.ExecutorId)));

    /// <summary>Refuses a design whose current revision is not the one this change set was made on.</summary>
    public void ValidateBase(DesignRevisionHash currentRevisionHash)
    {
        if (currentRevisionHash != BaseRevisionHash)
            throw new InvalidOperationException("The change set's base revision is not the current design revision.");
    }

    /// <summary>Returns this change set carrying its canonical hash.</summary>
    public DesignChangeSet Seal() => WithHash(DesignChangeSetHasher.Compute(this));

    internal DesignChangeSet WithHash(DesignChangeSetHash? hash) =>
        new(SchemaId, SchemaVersion, Id, BaseRevisionHash, Operations, DeclaredImpactSet, Preconditions, IdempotencyKey, hash, ExtensionData);
}

/// <summary>Computes and checks the canonical hash a sealed change set carries.</summary>
public static class DesignChangeSetHasher
{
    /// <summary>SHA-256 of the canonical JSON of the change set without its hash member.</summary>
    public static DesignChangeSetHash Compute(DesignChangeSet changeSet)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        return new DesignChangeSetHash(CanonicalDesignJson.ComputeHash(changeSet.WithHash(null)));
    }

    /// <summary>True when the change set is sealed and its hash matches its content.</summary>
    public static bool Verify(DesignChangeSet changeSet) =>
        changeSet?.DesignChangeSetHash is { } hash && hash == Compute(changeSet);
}
