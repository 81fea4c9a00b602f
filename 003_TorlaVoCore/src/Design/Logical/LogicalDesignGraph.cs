/*
 * Defines the net, no-connect, rail, bus and domain-crossing records of the logical design, plus
 * the graph record that holds them together with modules, interfaces, ports, parts, pins and
 * requirement traits. Each record checks its own fields in its constructor. The graph constructor
 * freezes every list and then cross-checks the whole: stable ids must be unique across all
 * members, and each owner, endpoint and net reference must be found among the graph's own members.
 * Copies made with `with` skip the constructors, so these checks run only on construction.
 * IsSupportedForQualification is a separate, stricter test for the exact v1 schema with no
 * extension data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Logical;

/// <summary>Electrical net joining pin and port endpoints.</summary>
public sealed record LogicalNet : ExtensibleDesignRecord
{
    /// <summary>
    /// Endpoints may be pin or port ids; whether they exist is checked only by the graph that
    /// contains the net, not here.
    /// </summary>
    [JsonConstructor]
    public LogicalNet(
        DesignNetId id,
        string name,
        IReadOnlyList<StableDesignId>? endpointIds,
        string kind,
        string electricalDomain,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown) throw new ArgumentException("Net ID must be known.", nameof(id));
        Id = id;
        Name = ContractPrimitives.RequireText(name, nameof(name));
        EndpointIds = ContractPrimitives.Freeze(endpointIds);
        if (EndpointIds.Any(endpoint => !endpoint.IsKnown)) throw new ArgumentException("Net endpoints must be known.", nameof(endpointIds));
        // Runs after Freeze and the known check, so it counts the stored list. Example: [pin A,
        // port B, pin A] has 2 distinct ids against a count of 3 and throws.
        if (EndpointIds.Distinct().Count() != EndpointIds.Count) throw new ArgumentException("A net lists each endpoint once.", nameof(endpointIds));
        Kind = ContractPrimitives.RequireText(kind, nameof(kind));
        ElectricalDomain = ContractPrimitives.RequireText(electricalDomain, nameof(electricalDomain));
    }

    public DesignNetId Id { get; }

    public string Name { get; }

    /// <summary>
    /// Backs both EndpointIds and Endpoints. The private init lets only this record set it
    /// directly; other code goes through Endpoints, whose setter freezes the value first.
    /// WithoutEndpoint copies with `with`, so the constructor checks do not rerun, but filtering a
    /// known, duplicate-free list keeps it known and duplicate-free.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<StableDesignId> EndpointIds { get; private init; }

    /// <summary>The endpoint ids under the name the part-replacement edit writes them with.</summary>
    [JsonIgnore]
    public IReadOnlyList<StableDesignId> Endpoints { get => EndpointIds; init => EndpointIds = ContractPrimitives.Freeze(value); }

    /// <summary>
    /// Stored as given after RequireText; only IsSupportedForQualification tests it against the v1
    /// net kinds.
    /// </summary>
    public string Kind { get; }

    /// <summary>This net without the pin among its endpoints.</summary>
    public LogicalNet WithoutEndpoint(DesignPinId pin) => this with { Endpoints = [.. EndpointIds.Where(id => id != pin.Value)] };

    public string ElectricalDomain { get; }
}

/// <summary>Deliberately unconnected endpoint and the reason it is left open.</summary>
public sealed record LogicalNoConnectIntent : ExtensibleDesignRecord
{
    [JsonConstructor]
    public LogicalNoConnectIntent(
        DesignNoConnectId id,
        StableDesignId endpointId,
        string? reason = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // Both ids must be known here; the endpoint is checked against the graph's pins and ports
        // only when a graph is built.
        if (!id.IsKnown || !endpointId.IsKnown) throw new ArgumentException("No-connect and endpoint IDs must be known.", nameof(id));
        Id = id;
        EndpointId = endpointId;
        Reason = ContractPrimitives.OptionalText(reason, nameof(reason));
    }

    public DesignNoConnectId Id { get; }

    public StableDesignId EndpointId { get; }

    /// <summary>The endpoint when it is a pin, by the name pin editors use; not serialized.</summary>
    [JsonIgnore]
    public DesignPinId PinId => new(EndpointId);

    public string? Reason { get; }
}

/// <summary>Power rail carried by one net, with its nominal voltage when known.</summary>
public sealed record LogicalRail : ExtensibleDesignRecord
{
    [JsonConstructor]
    public LogicalRail(
        DesignRailId id,
        DesignNetId netId,
        string name,
        DesignQuantity? voltage = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // The rail's net must be known here and must exist among the graph's nets when the graph
        // is built.
        if (!id.IsKnown || !netId.IsKnown) throw new ArgumentException("Rail and net IDs must be known.", nameof(id));
        Id = id;
        NetId = netId;
        Name = ContractPrimitives.RequireText(name, nameof(name));
        // Optional. When present it must be supported for qualification for the graph to qualify,
        // but construction accepts any value.
        Voltage = voltage;
    }

    public DesignRailId Id { get; }

    public DesignNetId NetId { get; }

    public string Name { get; }

    public DesignQuantity? Voltage { get; }
}

/// <summary>Named group of member nets in bit order.</summary>
public sealed record LogicalBus : ExtensibleDesignRecord
{
    [JsonConstructor]
    public LogicalBus(
        DesignBusId id,
        string name,
        IReadOnlyList<DesignNetId> memberNetIds,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown) throw new ArgumentException("Bus ID must be known.", nameof(id));
        Id = id;
        Name = ContractPrimitives.RequireText(name, nameof(name));
        // Order matters, since the property treats it as bit order; members are resolved against
        // the graph's nets only when the graph is built.
        MemberNetIds = ContractPrimitives.Freeze(memberNetIds);
    }

    public DesignBusId Id { get; }

    public string Name { get; }

    /// <summary>Order is bit order.</summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<DesignNetId> MemberNetIds { get; }
}

/// <summary>Net that passes from one electrical domain into another.</summary>
public sealed record LogicalDomainCrossing : ExtensibleDesignRecord
{
    [JsonConstructor]
    public LogicalDomainCrossing(
        DesignDomainCrossingId id,
        DesignNetId netId,
        string fromDomain,
        string toDomain,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown || !netId.IsKnown) throw new ArgumentException("Crossing and net IDs must be known.", nameof(id));
        Id = id;
        NetId = netId;
        FromDomain = ContractPrimitives.RequireText(fromDomain, nameof(fromDomain));
        ToDomain = ContractPrimitives.RequireText(toDomain, nameof(toDomain));
        // String equality is ordinal and case-sensitive, so "digital" to "Digital" counts as two
        // domains, while "digital" to "digital" throws.
        if (FromDomain == ToDomain) throw new ArgumentException("A crossing joins two different domains.", nameof(toDomain));
    }

    public DesignDomainCrossingId Id { get; }

    public DesignNetId NetId { get; }

    public string FromDomain { get; }

    public string ToDomain { get; }
}

/// <summary>
/// The logical design: modules, interfaces and ports, parts and pins, nets, rails, buses,
/// no-connect intents, domain crossings and requirement traits. Construction fails on duplicate
/// stable IDs and on owners or endpoints that are not in the graph.
/// </summary>
public sealed record LogicalDesignGraph : ExtensibleDesignRecord
{
    /// <summary>
    /// Neither constant is enforced by the constructor; they are compared only in
    /// IsSupportedForQualification, so other schema text still constructs but does not qualify.
    /// </summary>
    public const string V1SchemaId = "torlavo.design.logical-graph";
    public const string V1SchemaVersion = "v1";

    [JsonConstructor]
    public LogicalDesignGraph(
        string schemaId,
        string schemaVersion,
        IReadOnlyList<LogicalModule>? modules = null,
        IReadOnlyList<LogicalInterface>? interfaces = null,
        IReadOnlyList<LogicalPort>? ports = null,
        IReadOnlyList<LogicalPartBinding>? parts = null,
        IReadOnlyList<LogicalPin>? pins = null,
        IReadOnlyList<LogicalNet>? nets = null,
        IReadOnlyList<LogicalRail>? rails = null,
        IReadOnlyList<LogicalBus>? buses = null,
        IReadOnlyList<LogicalNoConnectIntent>? noConnects = null,
        IReadOnlyList<LogicalDomainCrossing>? domainCrossings = null,
        IReadOnlyList<LogicalRequirementTrait>? requirementTraits = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // Only text that RequireText accepts is needed here; the v1 constants decide
        // qualification, not construction.
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        Modules = ContractPrimitives.Freeze(modules);
        Interfaces = ContractPrimitives.Freeze(interfaces);
        Ports = ContractPrimitives.Freeze(ports);
        Parts = ContractPrimitives.Freeze(parts);
        Pins = ContractPrimitives.Freeze(pins);
        Nets = ContractPrimitives.Freeze(nets);
        Rails = ContractPrimitives.Freeze(rails);
        Buses = ContractPrimitives.Freeze(buses);
        NoConnects = ContractPrimitives.Freeze(noConnects);
        DomainCrossings = ContractPrimitives.Freeze(domainCrossings);
        RequirementTraits = ContractPrimitives.Freeze(requirementTraits);
        // Must stay last: it reads every list property, so each one must already be assigned and
        // frozen, or it would read unassigned lists.
        ValidateInternalReferences();
    }

    public string SchemaId { get; }

    public string SchemaVersion { get; }

    /// <summary>
    /// Every list of the graph is marked as a set keyed by id, which matches the uniqueness the
    /// constructor enforces.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalModule> Modules { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalInterface> Interfaces { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalPort> Ports { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalPartBinding> Parts { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalPin> Pins { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalNet> Nets { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalRail> Rails { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalBus> Buses { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalNoConnectIntent> NoConnects { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalDomainCrossing> DomainCrossings { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<LogicalRequirementTrait> RequirementTraits { get; }

    /// <summary>True for the exact v1 schema with every member qualifying and no extension data.</summary>
    [JsonIgnore]
    public bool IsSupportedForQualification =>
        SchemaId == V1SchemaId &&
        SchemaVersion == V1SchemaVersion &&
        ExtensionData.Count == 0 &&
        Parts.All(part => part.IsSupportedForQualification) &&
        Pins.All(pin => pin.ExtensionData.Count == 0 && pin.Descriptor.IsSupportedForQualification) &&
        Ports.All(port => port.ExtensionData.Count == 0 && port.Descriptor.IsSupportedForQualification) &&
        Interfaces.All(item => item.ExtensionData.Count == 0 && item.Descriptor.IsSupportedForQualification) &&
        Modules.All(module => module.ExtensionData.Count == 0) &&
        Nets.All(net => net.ExtensionData.Count == 0 && LogicalV1Tokens.IsKnownNetKind(net.Kind)) &&
        Rails.All(rail => rail.ExtensionData.Count == 0 && (rail.Voltage is null || rail.Voltage.IsSupportedForQualification)) &&
        Buses.All(bus => bus.ExtensionData.Count == 0) &&
        NoConnects.All(intent => intent.ExtensionData.Count == 0) &&
        DomainCrossings.All(crossing => crossing.ExtensionData.Count == 0) &&
        RequirementTraits.All(trait => trait.ExtensionData.Count == 0 && trait.Quantities.All(value => value.IsSupportedForQualification));

    /// <summary>Every stable ID the graph declares, in member order.</summary>
    public IEnumerable<StableDesignId> EnumerateStableIds() =>
        Modules.Select(value => value.Id.Value)
            .Concat(Interfaces.Select(value => value.Id.Value))
            .Concat(Ports.Select(value => value.Id.Value))
            .Concat(Parts.Select(value => value.Id.Value))
            .Concat(Pins.Select(value => value.Id.Value))
            .Concat(Nets.Select(value => value.Id.Value))
            .Concat(Rails.Select(value => value.Id.Value))
            .Concat(Buses.Select(value => value.Id.Value))
            .Concat(NoConnects.Select(value => value.Id.Value))
            .Concat(DomainCrossings.Select(value => value.Id.Value))
            .Concat(RequirementTraits.Select(value => value.Id.Value));

    /// <summary>
    /// Called only from the constructor. It throws ArgumentException without a parameter name, and
    /// the first failing check wins, so uniqueness is reported before any reference error.
    /// </summary>
    private void ValidateInternalReferences()
    {
        // Materialized once because both the count and the Distinct pass need it. Uniqueness spans
        // all eleven lists, not each list alone. Example: ids module:m1, net:n1, module:m1 give 2
        // distinct against 3 and throw.
        var ids = EnumerateStableIds().ToArray();
        if (ids.Distinct().Count() != ids.Length) throw new ArgumentException("Logical graph stable IDs must be unique.");

        // Typed id sets give hashed lookups for the reference checks below; the parent, interface,
        // part and net checks use these.
        var modules = Modules.Select(value => value.Id).ToHashSet();
        var interfaces = Interfaces.Select(value => value.Id).ToHashSet();
        var parts = Parts.Select(value => value.Id).ToHashSet();
        var nets = Nets.Select(value => value.Id).ToHashSet();
        // Pins and ports share one set of plain stable ids, so a net endpoint or a no-connect
        // endpoint may name either a pin or a port.
        var endpoints = Pins.Select(value => value.Id.Value).Concat(Ports.Select(value => value.Id.Value)).ToHashSet();
        // A module without a parent passes; a module with a parent needs that parent module in the
        // graph.
        if (Modules.Any(value => value.ParentModuleId is { } parent && !modules.Contains(parent)))
            throw new ArgumentException("A module references an unknown parent module.");
        if (Interfaces.Any(value => !modules.Contains(value.ModuleId)))
            throw new ArgumentException("An interface references an unknown module.");
        // Ports hang off interfaces, and interfaces off modules, so together these checks tie each
        // port to a module present in the graph.
        if (Ports.Any(value => !interfaces.Contains(value.InterfaceId)))
            throw new ArgumentException("A port references an unknown interface.");
        if (Parts.Any(value => !modules.Contains(value.ModuleId)))
            throw new ArgumentException("A part references an unknown module.");
        // Every pin needs an owning part in the graph.
        if (Pins.Any(value => !parts.Contains(value.PartId)))
            throw new ArgumentException("A pin references an unknown part.");
        // The port link is optional; when set, its value must be found in the endpoint set.
        if (Pins.Any(value => value.PortId is { } port && !endpoints.Contains(port.Value)))
            throw new ArgumentException("A pin references an unknown port.");
        // One unknown endpoint in any net fails the whole graph; a net with no endpoints passes.
        if (Nets.Any(value => value.EndpointIds.Any(endpoint => !endpoints.Contains(endpoint))))
            throw new ArgumentException("A net references an unknown endpoint.");
        if (NoConnects.Any(value => !endpoints.Contains(value.EndpointId)))
            throw new ArgumentException("A no-connect intent references an unknown endpoint.");
        // Rails, crossings and bus members are tested together and share one message, so the
        // message does not say which kind failed.
        if (Rails.Any(value => !nets.Contains(value.NetId)) || DomainCrossings.Any(value => !nets.Contains(value.NetId)) ||
            Buses.Any(value => value.MemberNetIds.Any(net => !nets.Contains(net))))
            throw new ArgumentException("A rail, bus or domain crossing references an unknown net.");
    }
}
