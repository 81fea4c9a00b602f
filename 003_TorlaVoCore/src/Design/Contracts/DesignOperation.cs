/*
 * Models a single change operation as an immutable record that validates its id, targets and text
 * fields at construction, with a generic subclass adding a required typed payload. JSON goes
 * through a custom converter: writing serializes the runtime type, and reading buffers the object,
 * reads its operationKind and deserializes it as the concrete operation type whose class name is
 * that kind followed by "Operation". Concrete types are found by scanning loaded assemblies once,
 * on the first read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Changes;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>
/// One operation of a change set: its kind and version in the operation catalog, the objects it
/// targets, the payload schema and executor that apply it, and the preconditions it needs.
/// In JSON the operation kind selects the concrete type, named kind + "Operation".
/// </summary>
[JsonConverter(typeof(DesignOperationJsonConverter))]
public abstract record DesignOperation : ExtensibleDesignRecord
{
    protected DesignOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        IReadOnlyList<DesignPrecondition>? preconditions,
        IReadOnlyDictionary<string, JsonElement>? extensionData)
        : base(extensionData)
    {
        // An unknown id, such as the default value, is refused before anything is stored.
        if (!id.IsKnown) throw new ArgumentException("Operation ID must be known.", nameof(id));
        // A null list and any unknown target both raise ArgumentException; Any short-circuits on
        // the first unknown id, and an empty list passes.
        if (targetIds is null || targetIds.Any(target => !target.IsKnown))
            throw new ArgumentException("Operation targets must be known.", nameof(targetIds));
        Id = id;
        OperationKind = ContractPrimitives.RequireText(operationKind, nameof(operationKind));
        OperationVersion = ContractPrimitives.RequireText(operationVersion, nameof(operationVersion));
        // Targets are non-null here, while preconditions may be null; both go through
        // ContractPrimitives.Freeze.
        TargetIds = ContractPrimitives.Freeze(targetIds);
        PayloadSchemaId = ContractPrimitives.RequireText(payloadSchemaId, nameof(payloadSchemaId));
        ExecutorId = ContractPrimitives.RequireText(executorId, nameof(executorId));
        Preconditions = ContractPrimitives.Freeze(preconditions);
    }

    public DesignOperationId Id { get; }

    public string OperationKind { get; }

    public string OperationVersion { get; }

    public IReadOnlyList<StableDesignId> TargetIds { get; }

    /// <summary>The objects the operation affects, by the other names callers use; not serialized.</summary>
    [JsonIgnore]
    public IReadOnlyList<StableDesignId> AffectedStableIds => TargetIds;

    [JsonIgnore]
    public IReadOnlyList<StableDesignId> AffectedObjectIds => TargetIds;

    [JsonIgnore]
    public IReadOnlyList<StableDesignId> AffectedIds => TargetIds;

    public string PayloadSchemaId { get; }

    public string ExecutorId { get; }

    public IReadOnlyList<DesignPrecondition> Preconditions { get; }

    /// <summary>The typed payload, untyped.</summary>
    [JsonIgnore]
    public abstract object? PayloadValue { get; }
}

/// <summary>Operation carrying a typed payload.</summary>
public abstract record DesignOperation<TPayload> : DesignOperation
{
    protected DesignOperation(
        DesignOperationId id,
        string operationKind,
        string operationVersion,
        IReadOnlyList<StableDesignId> targetIds,
        string payloadSchemaId,
        string executorId,
        TPayload payload,
        IReadOnlyList<DesignPrecondition>? preconditions,
        IReadOnlyDictionary<string, JsonElement>? extensionData)
        : base(id, operationKind, operationVersion, targetIds, payloadSchemaId, executorId, preconditions, extensionData)
    {
        // For a non-nullable value-type TPayload the null test is never true, so only reference or
        // nullable payloads can fail here.
        Payload = payload ?? throw new ArgumentNullException(nameof(payload));
    }

    public TPayload Payload { get; }

    /// <summary>
    /// Boxes value-type payloads; excluded from JSON because Payload is already written.
    /// </summary>
    [JsonIgnore]
    public override object? PayloadValue => Payload;
}

/// <summary>
/// Writes an operation as its concrete type; reads it back as the type named by its
/// "operationKind" member plus "Operation", found among the loaded assemblies.
/// </summary>
internal sealed class DesignOperationJsonConverter : JsonConverter<DesignOperation>
{
    /// <summary>
    /// Built once, on first access; Lazy caches the table, so assemblies loaded later are never
    /// searched. For assemblies that fail to load fully, the types that did load are kept and
    /// OfType drops the null entries. Types are keyed by simple name, so when two concrete
    /// operations share a name in different namespaces, only the first one found is kept.
    /// </summary>
    private static readonly Lazy<Dictionary<string, Type>> TypesByName = new(() =>
        AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(assembly =>
            {
                try { return assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException exception) { return exception.Types.OfType<Type>().ToArray(); }
            })
            .Where(type => !type.IsAbstract && typeof(DesignOperation).IsAssignableFrom(type))
            .GroupBy(type => type.Name, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal));

    /// <summary>
    /// Matching only the abstract base means the Deserialize and Serialize calls below, made with a
    /// concrete type, use the default converter and do not re-enter this one.
    /// </summary>
    public override bool CanConvert(Type typeToConvert) => typeToConvert == typeof(DesignOperation);

    public override DesignOperation? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The whole object is buffered so operationKind can be read wherever it appears before the
        // target type is chosen; the document stays alive until the concrete Deserialize below has
        // finished.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // The member name is matched exactly and case-sensitively, regardless of naming policy or
        // case-insensitive options.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("operationKind", out var kind) || kind.ValueKind != JsonValueKind.String)
            throw new JsonException("A design operation needs an operationKind.");
        // Ordinal, case-sensitive lookup: a kind of "Move" finds only a type named exactly
        // "MoveOperation".
        if (!TypesByName.Value.TryGetValue(kind.GetString() + "Operation", out var type))
            throw new JsonException($"Operation kind '{kind.GetString()}' has no operation type.");
        return (DesignOperation?)root.Deserialize(type, options);
    }

    /// <summary>
    /// Serializing as the runtime type writes the subclass's members, including Payload and
    /// operationKind, which Read needs later.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, DesignOperation value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
}
