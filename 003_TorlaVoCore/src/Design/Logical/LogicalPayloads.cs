using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Logical;

/// <summary>Port, function and electrical domain a pin must have before it is reassigned.</summary>
public sealed record PinAssignmentExpectation(DesignPortId? PortId, string? Function, string ElectricalDomain);

/// <summary>Assigns a pin of a part to a port (or none) with a function, expecting its prior assignment.</summary>
public sealed record AssignPinPayload(
    DesignPartId PartId,
    DesignPinId PinId,
    DesignPortId? PortId,
    string? Function,
    string ElectricalDomain,
    PinAssignmentExpectation Expected);

/// <summary>
/// Creates or replaces a module with interfaces, ports and requirement traits, with the identities
/// it creates and the module state hash it replaces.
/// </summary>
public sealed record UpsertModulePayload : ExtensibleDesignRecord
{
    [JsonConstructor]
    public UpsertModulePayload(
        LogicalModule module,
        IReadOnlyList<LogicalInterface>? interfaces = null,
        IReadOnlyList<LogicalPort>? ports = null,
        IReadOnlyList<LogicalRequirementTrait>? traits = null,
        IReadOnlyList<CreationBinding>? creations = null,
        StateHash? expectedModuleHash = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        Module = module ?? throw new ArgumentNullException(nameof(module));
        Interfaces = ContractPrimitives.Freeze(interfaces);
        Ports = ContractPrimitives.Freeze(ports);
        Traits = ContractPrimitives.Freeze(traits);
        Creations = ContractPrimitives.Freeze(creations);
        ExpectedModuleHash = expectedModuleHash;
    }

    public LogicalModule Module { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalInterface> Interfaces { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalPort> Ports { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalRequirementTrait> Traits { get; }

    public IReadOnlyList<CreationBinding> Creations { get; }

    public StateHash? ExpectedModuleHash { get; }
}

/// <summary>Creates or replaces a part binding and its pins, with its provenance, the identities it creates and the prior part hash.</summary>
public sealed record UpsertPartBindingPayload(
    LogicalPartBinding Part,
    IReadOnlyList<LogicalPin> Pins,
    ArtifactRef? Provenance = null,
    IReadOnlyList<CreationBinding>? Creations = null,
    StateHash? PriorHash = null)
{
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalPin> Pins { get; init; } = ContractPrimitives.Freeze(Pins);

    public IReadOnlyList<CreationBinding> Creations { get; init; } = ContractPrimitives.Freeze(Creations);
}

/// <summary>Moves a part from one module to another; ExpectedAfterHash is the moved part's state hash.</summary>
public sealed record MovePartToModulePayload(DesignPartId PartId, DesignModuleId FromModuleId, DesignModuleId ToModuleId, StateHash ExpectedAfterHash);

/// <summary>
/// Settings changed on a part. Each member is null when unchanged; status, identifier and
/// implementation changes are marked by the part's ID, the others carry the new value.
/// </summary>
public sealed record PartSettingsPayload(
    StableDesignId? StatusChanged,
    StableDesignId? IdentifierChanged,
    string? Name,
    string? Manufacturer,
    string? Description,
    string? Details,
    StableDesignId? ImplementationChanged,
    IReadOnlyDictionary<string, JsonElement>? ExtensionFields);

/// <summary>Retires a pin, expecting its state hash, detaching it from its net and no-connect intent.</summary>
public sealed record RetirePinPayload(LogicalPin Pin, StateHash ExpectedPinHash, DesignNetId? NetId, LogicalNoConnectIntent? NoConnect, string Reason)
{
    /// <summary>The ids leaving the design: the pin and its no-connect intent, when it has one.</summary>
    [JsonIgnore]
    public IReadOnlyList<StableDesignId> RetiredIds => NoConnect is null ? [Pin.Id.Value] : [Pin.Id.Value, NoConnect.Id.Value];
}

/// <summary>Rebinds a pin to another symbol pin and footprint pad, expecting the pin's state hash.</summary>
public sealed record SetPinPhysicalBindingPayload(DesignPartId PartId, DesignPinId PinId, string SymbolPinKey, string FootprintPadKey, StateHash ExpectedPinHash);
