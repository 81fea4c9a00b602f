/*
 * Defines immutable records for a logical design: modules, which can nest through a parent id, and
 * interfaces owned by modules. Ports belong to interfaces, part bindings to modules, and pins to
 * parts, with an optional port. Each constructor is also the JSON deserialization entry point, so
 * a record that breaks a rule throws during deserialization as well as during direct construction.
 * Records point to their owners only by id, and nothing here checks that the owner exists. JSON
 * members that are not recognized are passed to the ExtensibleDesignRecord base through
 * extensionData.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Logical;

/// <summary>Logical design module.</summary>
public sealed record LogicalModule : ExtensibleDesignRecord
{
    [JsonConstructor]
    public LogicalModule(
        DesignModuleId id,
        string name,
        string kind,
        DesignModuleId? parentModuleId = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // The module's own id must be known; the parent id is checked separately because it is
        // optional.
        RequireKnown(id.IsKnown, nameof(id));
        // A null parent marks a top-level module. The property pattern matches only a non-null
        // value, so a parent id that is present but unknown is rejected.
        if (parentModuleId is { IsKnown: false }) throw new ArgumentException("Parent module ID cannot be unknown.", nameof(parentModuleId));

        Id = id;
        Name = ContractPrimitives.RequireText(name, nameof(name));
        Kind = ContractPrimitives.RequireText(kind, nameof(kind));
        ParentModuleId = parentModuleId;
    }

    public DesignModuleId Id { get; }

    public string Name { get; }

    public string Kind { get; }

    public DesignModuleId? ParentModuleId { get; }

    /// <summary>
    /// Used only for the module id, so its message always speaks of the logical module ID whatever
    /// parameter name is passed.
    /// </summary>
    private static void RequireKnown(bool isKnown, string parameterName)
    {
        if (!isKnown) throw new ArgumentException("Logical module ID cannot be unknown.", parameterName);
    }
}

/// <summary>
/// Stable functional boundary between logical modules. This is not an electrical net
/// and does not prescribe any physical routing path.
/// </summary>
public sealed record LogicalInterface : ExtensibleDesignRecord
{
    [JsonConstructor]
    public LogicalInterface(
        DesignInterfaceId id,
        DesignModuleId moduleId,
        string name,
        LogicalEndpointDescriptor descriptor,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // Both ids are tested in one condition, and the exception names id even when only moduleId
        // is unknown.
        if (!id.IsKnown || !moduleId.IsKnown) throw new ArgumentException("Interface and owning module IDs must be known.", nameof(id));

        Id = id;
        ModuleId = moduleId;
        Name = ContractPrimitives.RequireText(name, nameof(name));
        // The descriptor is not validated beyond the null check; its own rules belong to
        // LogicalEndpointDescriptor.
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
    }

    public DesignInterfaceId Id { get; }

    public DesignModuleId ModuleId { get; }

    public string Name { get; }

    public LogicalEndpointDescriptor Descriptor { get; }
}

/// <summary>Typed electrically equivalent endpoint belonging to one interface.</summary>
public sealed record LogicalPort : ExtensibleDesignRecord
{
    [JsonConstructor]
    public LogicalPort(
        DesignPortId id,
        DesignInterfaceId interfaceId,
        string name,
        LogicalEndpointDescriptor descriptor,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // As with interfaces, one combined check covers both ids and reports the parameter as id.
        if (!id.IsKnown || !interfaceId.IsKnown) throw new ArgumentException("Port and owning interface IDs must be known.", nameof(id));

        Id = id;
        InterfaceId = interfaceId;
        Name = ContractPrimitives.RequireText(name, nameof(name));
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
    }

    public DesignPortId Id { get; }

    public DesignInterfaceId InterfaceId { get; }

    public string Name { get; }

    public LogicalEndpointDescriptor Descriptor { get; }
}

/// <summary>Logical component role and its exact or explicitly generic physical binding.</summary>
public sealed record LogicalPartBinding : ExtensibleDesignRecord
{
    [JsonConstructor]
    public LogicalPartBinding(
        DesignPartId id,
        DesignModuleId moduleId,
        string role,
        string bindingPolicy,
        ArtifactRef symbolArtifact,
        ArtifactRef footprintArtifact,
        string? manufacturerPartNumber = null,
        string? genericPolicy = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown || !moduleId.IsKnown) throw new ArgumentException("Part and owning module IDs must be known.", nameof(id));

        Id = id;
        ModuleId = moduleId;
        Role = ContractPrimitives.RequireText(role, nameof(role));
        // BindingPolicy stays an open string here. Values other than "exact" and "generic" pass
        // construction and are screened only by IsSupportedForQualification.
        BindingPolicy = ContractPrimitives.RequireText(bindingPolicy, nameof(bindingPolicy));
        SymbolArtifact = symbolArtifact ?? throw new ArgumentNullException(nameof(symbolArtifact));
        FootprintArtifact = footprintArtifact ?? throw new ArgumentNullException(nameof(footprintArtifact));
        ManufacturerPartNumber = ContractPrimitives.OptionalText(manufacturerPartNumber, nameof(manufacturerPartNumber));
        GenericPolicy = ContractPrimitives.OptionalText(genericPolicy, nameof(genericPolicy));

        // The checks below read the values already passed through RequireText and OptionalText,
        // and compare them to exact lowercase literals. For example, policy "exact" with no
        // manufacturer part number throws, while a generic binding may still carry one.
        if (BindingPolicy == "exact" && ManufacturerPartNumber is null)
        {
            throw new ArgumentException("An exact part binding requires a manufacturer part number.", nameof(manufacturerPartNumber));
        }

        if (BindingPolicy == "generic" && GenericPolicy is null)
        {
            throw new ArgumentException("A generic part binding requires an explicit policy.", nameof(genericPolicy));
        }
    }

    public DesignPartId Id { get; }

    /// <summary>The part's id, under the name the intake edit matches parts by.</summary>
    [JsonIgnore]
    public DesignPartId BlockId => Id;

    public DesignModuleId ModuleId { get; }

    public string Role { get; }

    public string BindingPolicy { get; }

    public ArtifactRef SymbolArtifact { get; }

    public ArtifactRef FootprintArtifact { get; }

    public string? ManufacturerPartNumber { get; }

    public string? GenericPolicy { get; }

    /// <summary>
    /// Returns true only when the policy is a known token and no extension data is on the binding
    /// or on either artifact. A generic binding also needs a known generic policy. For example, an
    /// "exact" binding whose footprint artifact kept one unrecognized JSON member is constructible
    /// but yields false.
    /// </summary>
    [JsonIgnore]
    public bool IsSupportedForQualification =>
        LogicalV1Tokens.IsKnownBindingPolicy(BindingPolicy) &&
        ExtensionData.Count == 0 &&
        SymbolArtifact.ExtensionData.Count == 0 &&
        FootprintArtifact.ExtensionData.Count == 0 &&
        (BindingPolicy != "generic" || LogicalV1Tokens.IsKnownGenericPolicy(GenericPolicy));
}

/// <summary>Logical pin addressable independently of its physical pad or symbol representation.</summary>
public sealed record LogicalPin : ExtensibleDesignRecord
{
    [JsonConstructor]
    public LogicalPin(
        DesignPinId id,
        DesignPartId partId,
        string symbolPinKey,
        string footprintPadKey,
        LogicalEndpointDescriptor descriptor,
        DesignPortId? portId = null,
        string? function = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown || !partId.IsKnown) throw new ArgumentException("Pin and owning part IDs must be known.", nameof(id));
        // A pin may stay unassigned with a null port id, but an assigned port id must be known.
        if (portId is { IsKnown: false }) throw new ArgumentException("Assigned port ID cannot be unknown.", nameof(portId));

        Id = id;
        PartId = partId;
        // Both keys are required, so a pin always names a symbol pin and a footprint pad, and
        // these are stored independently of each other.
        SymbolPinKey = ContractPrimitives.RequireText(symbolPinKey, nameof(symbolPinKey));
        FootprintPadKey = ContractPrimitives.RequireText(footprintPadKey, nameof(footprintPadKey));
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        // Nothing here checks that the port belongs to an interface of the part's module.
        PortId = portId;
        Function = ContractPrimitives.OptionalText(function, nameof(function));
    }

    public DesignPinId Id { get; }

    /// <summary>The pin's endpoint id, the one nets and no-connects list.</summary>
    [JsonIgnore]
    public StableDesignId LinkedEndpointId => Id.Value;

    public DesignPartId PartId { get; }

    public string SymbolPinKey { get; }

    public string FootprintPadKey { get; }

    public LogicalEndpointDescriptor Descriptor { get; }

    public DesignPortId? PortId { get; }

    public string? Function { get; }
}
