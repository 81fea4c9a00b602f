using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Physical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Changes;

/// <summary>Moves an endpoint to a net (or leaves it unconnected when NetId is null), expecting it on ExpectedNetId.</summary>
public sealed record SetEndpointConnectionPayload(StableDesignId EndpointId, DesignNetId? NetId, DesignNetId? ExpectedNetId = null);

/// <summary>Marks an endpoint deliberately unconnected, or clears that mark, expecting its current state.</summary>
public sealed record SetNoConnectPayload(
    StableDesignId EndpointId,
    DesignNoConnectId NoConnectId,
    bool Enabled,
    string? Reason,
    NoConnectExpectation? Expected = null,
    CreationBinding? Creation = null);

/// <summary>Value written into the CAD extension fields of targets: a name, or named JSON fields.</summary>
public sealed record CadTargetValue
{
    public CadTargetValue(string name) : this(name, null)
    {
    }

    public CadTargetValue(IReadOnlyDictionary<string, JsonElement> fields) : this(null, fields)
    {
    }

    [JsonConstructor]
    public CadTargetValue(string? name, IReadOnlyDictionary<string, JsonElement>? fields)
    {
        if (name is null == fields is null) throw new ArgumentException("A CAD target value is a name or a set of fields.", nameof(name));
        Name = name;
        Fields = fields?.ToDictionary(pair => pair.Key, pair => pair.Value.Clone(), StringComparer.Ordinal);
    }

    public string? Name { get; }

    public IReadOnlyDictionary<string, JsonElement>? Fields { get; }
}

/// <summary>Sets CAD extension fields on the targets and removes the listed keys.</summary>
public sealed record SetExtensionFieldsPayload(IReadOnlyList<StableDesignId> TargetIds, IReadOnlyList<string> RemovedKeys, CadTargetValue Value)
{
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<StableDesignId> TargetIds { get; init; } = ContractPrimitives.Freeze(TargetIds);

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<string> RemovedKeys { get; init; } = ContractPrimitives.Freeze(RemovedKeys);
}

/// <summary>Replaces the board setup and regions, expecting the prior setup's state hash.</summary>
public sealed record SetBoardSetupPayload(BoardSetupIntent BoardSetup, IReadOnlyList<BoardRegionIntent> Regions, StateHash? ExpectedRevisionHash = null)
{
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<BoardRegionIntent> Regions { get; init; } = ContractPrimitives.Freeze(Regions);
}

/// <summary>New name, electrical domain and kind of a net.</summary>
public sealed record SetNetAttributesPayload(string Name, string ElectricalDomain, string Kind);
