/*
 * Holds an immutable physical layout plan: board setup, regions, placements, routing intents,
 * zones and optional approved placement and routing plans. The constructor checks the required
 * fields, freezes each list and then calls `ValidateInternalReferences`. That method throws
 * `ArgumentException` unless every stable ID is unique and each region and layer link points
 * inside this plan. References to parts, nets and constraints outside the plan are checked only
 * when a caller passes the known ID sets to `ValidateReferences`. `IsSupportedForQualification`
 * runs every element through the private `IsSupported*` predicates; all of them must pass.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Physical;

public sealed record PhysicalDesignPlan : ExtensibleDesignRecord
{
    /// <summary>
    /// Other schema IDs and versions still construct, but `IsSupportedForQualification` is then
    /// false; both strings are compared ordinally.
    /// </summary>
    public const string V1SchemaId = "torlavo.design.physical-plan";
    public const string V1SchemaVersion = "v1";

    [JsonConstructor]
    public PhysicalDesignPlan(
        string schemaId,
        string schemaVersion,
        BoardSetupIntent boardSetup,
        IReadOnlyList<BoardRegionIntent>? regions = null,
        IReadOnlyList<PlacementIntent>? placements = null,
        PlacementPlanRef? approvedPlacementPlan = null,
        IReadOnlyList<RoutingIntent>? routingIntents = null,
        RoutingPlanRef? approvedRoutingPlan = null,
        IReadOnlyList<ZoneIntent>? zones = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null) : base(extensionData)
    {
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        // The board setup is required, unlike the two approved plans, which may stay null.
        BoardSetup = boardSetup ?? throw new ArgumentNullException(nameof(boardSetup));
        Regions = ContractPrimitives.Freeze(regions);
        Placements = ContractPrimitives.Freeze(placements);
        ApprovedPlacementPlan = approvedPlacementPlan;
        RoutingIntents = ContractPrimitives.Freeze(routingIntents);
        ApprovedRoutingPlan = approvedRoutingPlan;
        Zones = ContractPrimitives.Freeze(zones);
        // Runs after every property is set, because it reads the frozen collections and
        // `BoardSetup.Layers`. A plan whose internal links are broken therefore never gets built.
        ValidateInternalReferences();
    }

    public string SchemaId { get; }
    public string SchemaVersion { get; }
    public BoardSetupIntent BoardSetup { get; }
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<BoardRegionIntent> Regions { get; }
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<PlacementIntent> Placements { get; }
    public PlacementPlanRef? ApprovedPlacementPlan { get; }
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<RoutingIntent> RoutingIntents { get; }
    public RoutingPlanRef? ApprovedRoutingPlan { get; }
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<ZoneIntent> Zones { get; }

    /// <summary>
    /// Never throws. A single extension-data entry on any checked nested record, or any unknown
    /// kind, side, orientation, status or strategy token, makes the whole plan unqualified. The
    /// approved plans are checked only when present.
    /// </summary>
    [JsonIgnore]
    public bool IsSupportedForQualification =>
        string.Equals(SchemaId, V1SchemaId, StringComparison.Ordinal) &&
        string.Equals(SchemaVersion, V1SchemaVersion, StringComparison.Ordinal) &&
        ExtensionData.Count == 0 &&
        IsSupportedBoardSetup(BoardSetup) &&
        Regions.All(IsSupportedRegion) &&
        Placements.All(IsSupportedPlacement) &&
        (ApprovedPlacementPlan is null || IsSupportedPlacementPlan(ApprovedPlacementPlan)) &&
        RoutingIntents.All(IsSupportedRoutingIntent) &&
        (ApprovedRoutingPlan is null || IsSupportedRoutingPlan(ApprovedRoutingPlan)) &&
        Zones.All(IsSupportedZone);

    /// <summary>
    /// Yields IDs in a fixed order: board setup, regions, placements, placement plan, routing
    /// intents, routing plan, zones. Because one sequence covers every kind, a region and a zone
    /// that share an ID count as a duplicate.
    /// </summary>
    public IEnumerable<StableDesignId> EnumerateStableIds()
    {
        yield return BoardSetup.Id.Value;
        foreach (var region in Regions)
        {
            yield return region.Id.Value;
        }

        foreach (var placement in Placements)
        {
            yield return placement.Id.Value;
        }

        if (ApprovedPlacementPlan is not null)
        {
            yield return ApprovedPlacementPlan.Id.Value;
        }

        foreach (var routing in RoutingIntents)
        {
            yield return routing.Id.Value;
        }

        if (ApprovedRoutingPlan is not null)
        {
            yield return ApprovedRoutingPlan.Id.Value;
        }

        foreach (var zone in Zones)
        {
            yield return zone.Id.Value;
        }
    }

    /// <summary>
    /// Unlike the constructor, this throws `InvalidOperationException` at the first unknown
    /// reference. An empty set makes any reference of that kind fail. The caller must pass the
    /// complete part, net and constraint IDs of the design being checked.
    /// </summary>
    public void ValidateReferences(
        IEnumerable<DesignPartId> partIds,
        IEnumerable<DesignNetId> netIds,
        IEnumerable<DesignConstraintId> constraintIds)
    {
        ArgumentNullException.ThrowIfNull(partIds);
        ArgumentNullException.ThrowIfNull(netIds);
        ArgumentNullException.ThrowIfNull(constraintIds);
        // Each sequence is read once into a set, so repeated IDs in the input do no harm and each
        // lookup is a hash check.
        var parts = partIds.ToHashSet();
        var nets = netIds.ToHashSet();
        var constraints = constraintIds.ToHashSet();

        foreach (var placement in Placements)
        {
            RequireReference(parts, placement.PartId, "placement part");
            RequireConstraints(placement.ConstraintIds, constraints);
        }

        if (ApprovedPlacementPlan is not null)
        {
            foreach (var partId in ApprovedPlacementPlan.AffectedPartIds)
            {
                RequireReference(parts, partId, "placement-plan part");
            }
        }

        foreach (var routing in RoutingIntents)
        {
            foreach (var netId in routing.AllowedNetIds)
            {
                RequireReference(nets, netId, "routing net");
            }

            RequireConstraints(routing.ConstraintIds, constraints);
        }

        if (ApprovedRoutingPlan is not null)
        {
            foreach (var netId in ApprovedRoutingPlan.AffectedNetIds)
            {
                RequireReference(nets, netId, "routing-plan net");
            }
        }

        foreach (var zone in Zones)
        {
            RequireReference(nets, zone.NetId, "zone net");
            RequireConstraints(zone.ConstraintIds, constraints);
        }

        // The board setup and region constraints are checked last; the order only decides which
        // error is reported first.
        RequireConstraints(BoardSetup.NetClassConstraintIds, constraints);
        foreach (var region in Regions)
        {
            RequireConstraints(region.ConstraintIds, constraints);
        }
    }

    private static bool IsSupportedBoardSetup(BoardSetupIntent value) =>
        value is not null &&
        value.ExtensionData.Count == 0 &&
        IsSupportedArtifact(value.Outline) &&
        IsSupportedArtifact(value.Stackup) &&
        value.Layers.All(IsSupportedLayer) &&
        value.RuleSets.All(IsSupportedArtifact);

    /// <summary>
    /// Thickness is optional; when present it must be a supported quantity. The `!` only silences
    /// the null warning.
    /// </summary>
    private static bool IsSupportedLayer(PhysicalLayer value) =>
        value is not null &&
        value.ExtensionData.Count == 0 &&
        PhysicalV1Tokens.IsKnownLayerKind(value.Kind) &&
        (value.Thickness is null || IsSupportedQuantity(value.Thickness!));

    private static bool IsSupportedRegion(BoardRegionIntent value) =>
        value is not null &&
        value.ExtensionData.Count == 0 &&
        PhysicalV1Tokens.IsKnownRegionKind(value.Kind) &&
        IsSupportedArtifact(value.Geometry);

    private static bool IsSupportedPlacement(PlacementIntent value) =>
        value is not null &&
        value.ExtensionData.Count == 0 &&
        PhysicalV1Tokens.IsKnownSide(value.Side) &&
        PhysicalV1Tokens.IsKnownOrientation(value.Orientation);

    private static bool IsSupportedPlacementPlan(PlacementPlanRef value) =>
        value is not null &&
        value.ExtensionData.Count == 0 &&
        PhysicalV1Tokens.IsKnownPlanStatus(value.Status) &&
        IsSupportedArtifact(value.Artifact);

    private static bool IsSupportedRoutingIntent(RoutingIntent value) =>
        value is not null &&
        value.ExtensionData.Count == 0 &&
        PhysicalV1Tokens.IsKnownRoutingStrategy(value.Strategy);

    private static bool IsSupportedRoutingPlan(RoutingPlanRef value) =>
        value is not null &&
        value.ExtensionData.Count == 0 &&
        PhysicalV1Tokens.IsKnownPlanStatus(value.Status) &&
        IsSupportedArtifact(value.Artifact);

    private static bool IsSupportedZone(ZoneIntent value) =>
        value is not null &&
        value.ExtensionData.Count == 0 &&
        PhysicalV1Tokens.IsKnownZoneKind(value.Kind);

    /// <summary>
    /// An artifact qualifies as long as it carries no extension data.
    /// </summary>
    private static bool IsSupportedArtifact(ArtifactRef value) =>
        value is not null &&
        value.ExtensionData.Count == 0;

    /// <summary>
    /// A quantity qualifies through its own flag, and every provenance artifact must also qualify.
    /// </summary>
    private static bool IsSupportedQuantity(DesignQuantity value) =>
        value is not null &&
        value.IsSupportedForQualification && value.Provenance.All(IsSupportedArtifact);

    private void ValidateInternalReferences()
    {
        // The iterator is copied into an array so it runs only once. For example, five IDs with
        // one repeated give a distinct count of 4 against a length of 5, and the constructor
        // throws.
        var ids = EnumerateStableIds().ToArray();
        if (ids.Distinct().Count() != ids.Length)
        {
            throw new ArgumentException("Physical-plan stable IDs must be globally unique.");
        }

        var regionIds = Regions.Select(region => region.Id).ToHashSet();
        // Layer keys are matched ordinally, so "Top" and "top" are different layers.
        var layerKeys = BoardSetup.Layers.Select(layer => layer.Key).ToHashSet(StringComparer.Ordinal);
        foreach (var placement in Placements)
        {
            // A placement's region is optional; only a region ID that is given must name a region
            // in `Regions`.
            if (placement.RegionId is { } regionId && !regionIds.Contains(regionId))
            {
                throw new ArgumentException("Placement references an unknown board region.");
            }
        }

        foreach (var routing in RoutingIntents)
        {
            // Empty excluded-region or allowed-layer lists pass, because `Any` finds nothing to
            // reject.
            if (routing.ExcludedRegionIds.Any(id => !regionIds.Contains(id)))
            {
                throw new ArgumentException("Routing intent references an unknown excluded region.");
            }

            if (routing.AllowedLayerKeys.Any(key => !layerKeys.Contains(key)))
            {
                throw new ArgumentException("Routing intent references an unknown board layer.");
            }
        }

        foreach (var zone in Zones)
        {
            // Unlike placements, every zone must name both a region and a layer that exist in this
            // plan.
            if (!regionIds.Contains(zone.RegionId))
            {
                throw new ArgumentException("Zone references an unknown board region.");
            }

            if (!layerKeys.Contains(zone.LayerKey))
            {
                throw new ArgumentException("Zone references an unknown board layer.");
            }
        }
    }

    private static void RequireConstraints(
        IEnumerable<DesignConstraintId> references,
        IReadOnlySet<DesignConstraintId> known)
    {
        foreach (var id in references)
        {
            RequireReference(known, id, "physical constraint");
        }
    }

    /// <summary>
    /// Generic, so one check serves part, net and constraint IDs. The error message shows the
    /// unknown ID through its `ToString`.
    /// </summary>
    private static void RequireReference<T>(
        IReadOnlySet<T> known,
        T id,
        string description)
    {
        if (!known.Contains(id))
        {
            throw new InvalidOperationException(
                $"Physical plan references an unknown {description} '{id}'.");
        }
    }
}
