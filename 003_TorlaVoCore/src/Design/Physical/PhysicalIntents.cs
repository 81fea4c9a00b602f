/*
 * Immutable records for the physical side of a board design: stackup layers, board setup, regions,
 * per-part placement intents, placement and routing plan references, routing intents and copper
 * zones, plus the v1 token sets used to qualify them. Each constructor rejects IDs whose IsKnown
 * is false, passes text through RequireText and stores lists through Freeze, throwing
 * ArgumentException or a subclass on bad input. Records point at each other only by IDs and layer
 * keys. None of these constructors checks that a referenced layer, region, net or part exists, or
 * that a kind, side or status is a known token.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Physical;

/// <summary>One layer of the board stackup, keyed for routing and zone references.</summary>
public sealed record PhysicalLayer : ExtensibleDesignRecord
{
    /// <summary>
    /// Only key and kind are required; a null thickness stays null and a given thickness is stored
    /// without any range check.
    /// </summary>
    [JsonConstructor]
    public PhysicalLayer(
        string key,
        string kind,
        DesignQuantity? thickness = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // This key is what ZoneIntent.LayerKey and RoutingIntent.AllowedLayerKeys name; kind is
        // stored as given, so a kind outside PhysicalV1Tokens' layer kinds still constructs.
        Key = ContractPrimitives.RequireText(key, nameof(key));
        Kind = ContractPrimitives.RequireText(kind, nameof(kind));
        Thickness = thickness;
    }

    public string Key { get; }

    public string Kind { get; }

    public DesignQuantity? Thickness { get; }
}

/// <summary>Board outline, stackup, layers, rule sets and board-level net-class constraints.</summary>
public sealed record BoardSetupIntent : ExtensibleDesignRecord
{
    /// <summary>
    /// Checks run in parameter order: an unknown id throws before outline or stackup are looked at,
    /// and a null outline throws before a null stackup.
    /// </summary>
    [JsonConstructor]
    public BoardSetupIntent(
        DesignBoardPlanId id,
        ArtifactRef outline,
        ArtifactRef stackup,
        IReadOnlyList<PhysicalLayer>? layers = null,
        IReadOnlyList<ArtifactRef>? ruleSets = null,
        IReadOnlyList<DesignConstraintId>? netClassConstraintIds = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown) throw new ArgumentException("Board setup ID must be known.", nameof(id));
        Id = id;
        Outline = outline ?? throw new ArgumentNullException(nameof(outline));
        Stackup = stackup ?? throw new ArgumentNullException(nameof(stackup));
        // The uniqueness check below runs on the frozen list; keys top, inner1, top give 2
        // distinct values for 3 layers and throw, while top and Top are distinct under ordinal
        // comparison and pass.
        Layers = ContractPrimitives.Freeze(layers);
        // Layer keys are what routing intents and zones refer to, so they must be unique.
        if (Layers.Select(layer => layer.Key).Distinct(StringComparer.Ordinal).Count() != Layers.Count)
            throw new ArgumentException("Board layer keys must be unique.", nameof(layers));
        RuleSets = ContractPrimitives.Freeze(ruleSets);
        NetClassConstraintIds = ContractPrimitives.Freeze(netClassConstraintIds);
    }

    public DesignBoardPlanId Id { get; }

    public ArtifactRef Outline { get; }

    public ArtifactRef Stackup { get; }

    /// <summary>
    /// Layers are marked Ordered while the other lists in this file are marked Set, so layer order
    /// is part of this record's canonical form.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<PhysicalLayer> Layers { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<ArtifactRef> RuleSets { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignConstraintId> NetClassConstraintIds { get; }
}

/// <summary>Named area of the board with its geometry artifact and constraints.</summary>
public sealed record BoardRegionIntent : ExtensibleDesignRecord
{
    [JsonConstructor]
    public BoardRegionIntent(
        DesignRegionId id,
        string kind,
        ArtifactRef geometry,
        IReadOnlyList<DesignConstraintId>? constraintIds = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown) throw new ArgumentException("Region ID must be known.", nameof(id));
        Id = id;
        // Kind is required text but is not checked against the region kinds token set, and
        // constraint IDs are frozen without any IsKnown check.
        Kind = ContractPrimitives.RequireText(kind, nameof(kind));
        Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
        ConstraintIds = ContractPrimitives.Freeze(constraintIds);
    }

    public DesignRegionId Id { get; }

    public string Kind { get; }

    public ArtifactRef Geometry { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignConstraintId> ConstraintIds { get; }
}

/// <summary>Where one part should go: side, orientation policy, optional region, order and lock.</summary>
public sealed record PlacementIntent : ExtensibleDesignRecord
{
    [JsonConstructor]
    public PlacementIntent(
        DesignPlacementId id,
        DesignPartId partId,
        DesignRegionId? regionId,
        string side,
        string orientation,
        int sequence,
        bool isLocked,
        IReadOnlyList<DesignConstraintId>? constraintIds = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // Placement and part IDs share one check and one exception, which names id even when only
        // partId is unknown.
        if (!id.IsKnown || !partId.IsKnown) throw new ArgumentException("Placement and part IDs must be known.", nameof(id));
        // A null regionId passes and leaves the placement without a region; the property pattern
        // matches only a non-null ID whose IsKnown is false.
        if (regionId is { IsKnown: false }) throw new ArgumentException("Placement region ID cannot be unknown.", nameof(regionId));
        // Zero is the lowest sequence accepted; -1 throws ArgumentOutOfRangeException before any
        // property is assigned.
        if (sequence < 0) throw new ArgumentOutOfRangeException(nameof(sequence), "Placement sequence cannot be negative.");
        Id = id;
        PartId = partId;
        RegionId = regionId;
        // Side and orientation are only required text, so "left" or "diagonal" construct here even
        // though PhysicalV1Tokens does not list them.
        Side = ContractPrimitives.RequireText(side, nameof(side));
        Orientation = ContractPrimitives.RequireText(orientation, nameof(orientation));
        Sequence = sequence;
        IsLocked = isLocked;
        ConstraintIds = ContractPrimitives.Freeze(constraintIds);
    }

    public DesignPlacementId Id { get; }

    public DesignPartId PartId { get; }

    public DesignRegionId? RegionId { get; }

    public string Side { get; }

    public string Orientation { get; }

    public int Sequence { get; }

    public bool IsLocked { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignConstraintId> ConstraintIds { get; }
}

/// <summary>Approved placement plan artifact and the parts it moves.</summary>
public sealed record PlacementPlanRef : ExtensibleDesignRecord
{
    [JsonConstructor]
    public PlacementPlanRef(
        DesignPlacementPlanId id,
        ArtifactRef artifact,
        IReadOnlyList<DesignPartId> affectedPartIds,
        string status,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // Only the plan ID is checked with IsKnown; the affected part IDs go straight to Freeze
        // without per-ID checks.
        if (!id.IsKnown) throw new ArgumentException("Placement plan ID must be known.", nameof(id));
        Id = id;
        Artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
        AffectedPartIds = ContractPrimitives.Freeze(affectedPartIds);
        // Status only has to pass RequireText, so this record does not require "approved";
        // proposed or superseded plans construct the same way.
        Status = ContractPrimitives.RequireText(status, nameof(status));
    }

    public DesignPlacementPlanId Id { get; }

    public ArtifactRef Artifact { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignPartId> AffectedPartIds { get; }

    public string Status { get; }
}

/// <summary>How a set of nets should be routed: strategy, allowed layers, excluded regions, via budget.</summary>
public sealed record RoutingIntent : ExtensibleDesignRecord
{
    [JsonConstructor]
    public RoutingIntent(
        DesignRoutingIntentId id,
        IReadOnlyList<DesignNetId> allowedNetIds,
        string strategy,
        IReadOnlyList<string>? allowedLayerKeys = null,
        IReadOnlyList<DesignRegionId>? excludedRegionIds = null,
        IReadOnlyList<DesignConstraintId>? constraintIds = null,
        int? viaBudget = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown) throw new ArgumentException("Routing intent ID must be known.", nameof(id));
        // A null budget passes because a lifted comparison with null is false, zero is allowed and
        // -1 throws; the check runs right after the ID check, before any property is assigned.
        if (viaBudget < 0) throw new ArgumentOutOfRangeException(nameof(viaBudget), "A via budget cannot be negative.");
        Id = id;
        // Allowed net IDs are not checked with IsKnown, unlike the routing intent's own ID.
        AllowedNetIds = ContractPrimitives.Freeze(allowedNetIds);
        Strategy = ContractPrimitives.RequireText(strategy, nameof(strategy));
        // Layer keys are plain strings and are not matched against any BoardSetupIntent's layers
        // here.
        AllowedLayerKeys = ContractPrimitives.Freeze(allowedLayerKeys);
        ExcludedRegionIds = ContractPrimitives.Freeze(excludedRegionIds);
        ConstraintIds = ContractPrimitives.Freeze(constraintIds);
        ViaBudget = viaBudget;
    }

    public DesignRoutingIntentId Id { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignNetId> AllowedNetIds { get; }

    public string Strategy { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<string> AllowedLayerKeys { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignRegionId> ExcludedRegionIds { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignConstraintId> ConstraintIds { get; }

    /// <summary>
    /// Null when no budget was given; it is stored as null, not replaced by a default.
    /// </summary>
    public int? ViaBudget { get; }
}

/// <summary>Approved routing plan artifact and the nets it routes.</summary>
public sealed record RoutingPlanRef : ExtensibleDesignRecord
{
    [JsonConstructor]
    public RoutingPlanRef(
        DesignRoutingPlanId id,
        ArtifactRef artifact,
        IReadOnlyList<DesignNetId> affectedNetIds,
        string status,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // Built the same way as PlacementPlanRef: only the plan ID is checked with IsKnown, and
        // status accepts any text that RequireText lets through.
        if (!id.IsKnown) throw new ArgumentException("Routing plan ID must be known.", nameof(id));
        Id = id;
        Artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
        AffectedNetIds = ContractPrimitives.Freeze(affectedNetIds);
        Status = ContractPrimitives.RequireText(status, nameof(status));
    }

    public DesignRoutingPlanId Id { get; }

    public ArtifactRef Artifact { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignNetId> AffectedNetIds { get; }

    public string Status { get; }
}

/// <summary>Copper zone of one net on one layer inside one region.</summary>
public sealed record ZoneIntent : ExtensibleDesignRecord
{
    [JsonConstructor]
    public ZoneIntent(
        DesignZoneId id,
        DesignNetId netId,
        DesignRegionId regionId,
        string layerKey,
        string kind,
        IReadOnlyList<DesignConstraintId>? constraintIds = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // All three IDs share one check, so an unknown net or region still throws an exception
        // naming id.
        if (!id.IsKnown || !netId.IsKnown || !regionId.IsKnown)
            throw new ArgumentException("Zone, net and region IDs must be known.", nameof(id));
        Id = id;
        NetId = netId;
        RegionId = regionId;
        // LayerKey is stored as text with no lookup in any BoardSetupIntent's layers, so a zone
        // may name a key that no setup defines.
        LayerKey = ContractPrimitives.RequireText(layerKey, nameof(layerKey));
        Kind = ContractPrimitives.RequireText(kind, nameof(kind));
        ConstraintIds = ContractPrimitives.Freeze(constraintIds);
    }

    public DesignZoneId Id { get; }

    public DesignNetId NetId { get; }

    public DesignRegionId RegionId { get; }

    public string LayerKey { get; }

    public string Kind { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<DesignConstraintId> ConstraintIds { get; }
}

/// <summary>The tokens the v1 physical plan qualifies; any other token builds but does not qualify.</summary>
public static class PhysicalV1Tokens
{
    /// <summary>
    /// Every set uses ordinal comparison, so tokens are case-sensitive: "front" is a side and
    /// "Front" is not.
    /// </summary>
    private static readonly HashSet<string> LayerKinds = new(StringComparer.Ordinal) { "copper", "signal", "power", "dielectric", "solder-mask", "silkscreen", "paste", "edge-cuts" };
    /// <summary>
    /// keepout appears both here and in the zone kinds, so whether a keepout token qualifies
    /// depends on which lookup the caller uses.
    /// </summary>
    private static readonly HashSet<string> RegionKinds = new(StringComparer.Ordinal) { "placement", "keepout", "routing", "zone" };
    private static readonly HashSet<string> Sides = new(StringComparer.Ordinal) { "front", "back" };
    private static readonly HashSet<string> Orientations = new(StringComparer.Ordinal) { "any", "orthogonal", "fixed" };
    private static readonly HashSet<string> PlanStatuses = new(StringComparer.Ordinal) { "proposed", "approved", "superseded" };
    private static readonly HashSet<string> RoutingStrategies = new(StringComparer.Ordinal) { "auto", "manual", "differential-pair", "length-matched" };
    private static readonly HashSet<string> ZoneKinds = new(StringComparer.Ordinal) { "pour", "plane", "keepout" };

    /// <summary>
    /// A null token returns false without reaching Contains.
    /// </summary>
    public static bool IsKnownLayerKind(string? value) => value is not null && LayerKinds.Contains(value);

    public static bool IsKnownRegionKind(string? value) => value is not null && RegionKinds.Contains(value);

    public static bool IsKnownSide(string? value) => value is not null && Sides.Contains(value);

    public static bool IsKnownOrientation(string? value) => value is not null && Orientations.Contains(value);

    public static bool IsKnownPlanStatus(string? value) => value is not null && PlanStatuses.Contains(value);

    public static bool IsKnownRoutingStrategy(string? value) => value is not null && RoutingStrategies.Contains(value);

    public static bool IsKnownZoneKind(string? value) => value is not null && ZoneKinds.Contains(value);
}
