using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>Stable identity of a logical module (kind "module").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignModuleId>))]
public readonly record struct DesignModuleId(StableDesignId Value) : IDesignToken<DesignModuleId>
{
    private const string IdKind = "module";

    public bool IsKnown => Value.IsKnown;

    public static DesignModuleId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignModuleId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignModuleId IDesignToken<DesignModuleId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical interface (kind "interface").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignInterfaceId>))]
public readonly record struct DesignInterfaceId(StableDesignId Value) : IDesignToken<DesignInterfaceId>
{
    private const string IdKind = "interface";

    public bool IsKnown => Value.IsKnown;

    public static DesignInterfaceId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignInterfaceId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignInterfaceId IDesignToken<DesignInterfaceId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical port (kind "port").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignPortId>))]
public readonly record struct DesignPortId(StableDesignId Value) : IDesignToken<DesignPortId>
{
    private const string IdKind = "port";

    public bool IsKnown => Value.IsKnown;

    public static DesignPortId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignPortId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignPortId IDesignToken<DesignPortId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical part (kind "part").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignPartId>))]
public readonly record struct DesignPartId(StableDesignId Value) : IDesignToken<DesignPartId>
{
    private const string IdKind = "part";

    public bool IsKnown => Value.IsKnown;

    public static DesignPartId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignPartId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignPartId IDesignToken<DesignPartId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical pin (kind "pin").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignPinId>))]
public readonly record struct DesignPinId(StableDesignId Value) : IDesignToken<DesignPinId>
{
    private const string IdKind = "pin";

    public bool IsKnown => Value.IsKnown;

    public static DesignPinId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignPinId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignPinId IDesignToken<DesignPinId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical net (kind "net").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignNetId>))]
public readonly record struct DesignNetId(StableDesignId Value) : IDesignToken<DesignNetId>
{
    private const string IdKind = "net";

    /// <summary>No net chosen yet: the unknown id.</summary>
    public static DesignNetId Undetermined => default;

    public bool IsKnown => Value.IsKnown;

    public static DesignNetId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignNetId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignNetId IDesignToken<DesignNetId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a no-connect intent (kind "no-connect").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignNoConnectId>))]
public readonly record struct DesignNoConnectId(StableDesignId Value) : IDesignToken<DesignNoConnectId>
{
    private const string IdKind = "no-connect";

    public bool IsKnown => Value.IsKnown;

    public static DesignNoConnectId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignNoConnectId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignNoConnectId IDesignToken<DesignNoConnectId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical power rail (kind "rail").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRailId>))]
public readonly record struct DesignRailId(StableDesignId Value) : IDesignToken<DesignRailId>
{
    private const string IdKind = "rail";

    public bool IsKnown => Value.IsKnown;

    public static DesignRailId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignRailId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignRailId IDesignToken<DesignRailId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a requirement (kind "requirement").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRequirementId>))]
public readonly record struct DesignRequirementId(StableDesignId Value) : IDesignToken<DesignRequirementId>
{
    private const string IdKind = "requirement";

    public bool IsKnown => Value.IsKnown;

    public static DesignRequirementId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignRequirementId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignRequirementId IDesignToken<DesignRequirementId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a requirement trait (kind "requirement-trait").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRequirementTraitId>))]
public readonly record struct DesignRequirementTraitId(StableDesignId Value) : IDesignToken<DesignRequirementTraitId>
{
    private const string IdKind = "requirement-trait";

    public bool IsKnown => Value.IsKnown;

    public static DesignRequirementTraitId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignRequirementTraitId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignRequirementTraitId IDesignToken<DesignRequirementTraitId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of an assumption (kind "assumption").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignAssumptionId>))]
public readonly record struct DesignAssumptionId(StableDesignId Value) : IDesignToken<DesignAssumptionId>
{
    private const string IdKind = "assumption";

    public bool IsKnown => Value.IsKnown;

    public static DesignAssumptionId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignAssumptionId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignAssumptionId IDesignToken<DesignAssumptionId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a recorded decision (kind "decision").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignDecisionId>))]
public readonly record struct DesignDecisionId(StableDesignId Value) : IDesignToken<DesignDecisionId>
{
    private const string IdKind = "decision";

    public bool IsKnown => Value.IsKnown;

    public static DesignDecisionId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignDecisionId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignDecisionId IDesignToken<DesignDecisionId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a traceability edge (kind "trace-edge").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignTraceEdgeId>))]
public readonly record struct DesignTraceEdgeId(StableDesignId Value) : IDesignToken<DesignTraceEdgeId>
{
    private const string IdKind = "trace-edge";

    public bool IsKnown => Value.IsKnown;

    public static DesignTraceEdgeId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignTraceEdgeId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignTraceEdgeId IDesignToken<DesignTraceEdgeId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a design constraint (kind "constraint").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignConstraintId>))]
public readonly record struct DesignConstraintId(StableDesignId Value) : IDesignToken<DesignConstraintId>
{
    private const string IdKind = "constraint";

    public bool IsKnown => Value.IsKnown;

    public static DesignConstraintId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignConstraintId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignConstraintId IDesignToken<DesignConstraintId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of an authoritative input (kind "authoritative-input").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignAuthoritativeInputId>))]
public readonly record struct DesignAuthoritativeInputId(StableDesignId Value) : IDesignToken<DesignAuthoritativeInputId>
{
    private const string IdKind = "authoritative-input";

    public bool IsKnown => Value.IsKnown;

    public static DesignAuthoritativeInputId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignAuthoritativeInputId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignAuthoritativeInputId IDesignToken<DesignAuthoritativeInputId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a change operation (kind "operation").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignOperationId>))]
public readonly record struct DesignOperationId(StableDesignId Value) : IDesignToken<DesignOperationId>
{
    private const string IdKind = "operation";

    public bool IsKnown => Value.IsKnown;

    public static DesignOperationId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignOperationId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignOperationId IDesignToken<DesignOperationId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a change set (kind "change-set").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignChangeSetId>))]
public readonly record struct DesignChangeSetId(StableDesignId Value) : IDesignToken<DesignChangeSetId>
{
    private const string IdKind = "change-set";

    public bool IsKnown => Value.IsKnown;

    public static DesignChangeSetId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignChangeSetId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignChangeSetId IDesignToken<DesignChangeSetId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of the board setup plan (kind "board-plan").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignBoardPlanId>))]
public readonly record struct DesignBoardPlanId(StableDesignId Value) : IDesignToken<DesignBoardPlanId>
{
    private const string IdKind = "board-plan";

    public bool IsKnown => Value.IsKnown;

    public static DesignBoardPlanId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignBoardPlanId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignBoardPlanId IDesignToken<DesignBoardPlanId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a placement plan (kind "placement-plan").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignPlacementPlanId>))]
public readonly record struct DesignPlacementPlanId(StableDesignId Value) : IDesignToken<DesignPlacementPlanId>
{
    private const string IdKind = "placement-plan";

    public bool IsKnown => Value.IsKnown;

    public static DesignPlacementPlanId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignPlacementPlanId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignPlacementPlanId IDesignToken<DesignPlacementPlanId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a part placement (kind "placement").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignPlacementId>))]
public readonly record struct DesignPlacementId(StableDesignId Value) : IDesignToken<DesignPlacementId>
{
    private const string IdKind = "placement";

    public bool IsKnown => Value.IsKnown;

    public static DesignPlacementId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignPlacementId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignPlacementId IDesignToken<DesignPlacementId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a routing intent (kind "routing-intent").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRoutingIntentId>))]
public readonly record struct DesignRoutingIntentId(StableDesignId Value) : IDesignToken<DesignRoutingIntentId>
{
    private const string IdKind = "routing-intent";

    public bool IsKnown => Value.IsKnown;

    public static DesignRoutingIntentId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignRoutingIntentId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignRoutingIntentId IDesignToken<DesignRoutingIntentId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a routing plan (kind "routing-plan").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRoutingPlanId>))]
public readonly record struct DesignRoutingPlanId(StableDesignId Value) : IDesignToken<DesignRoutingPlanId>
{
    private const string IdKind = "routing-plan";

    public bool IsKnown => Value.IsKnown;

    public static DesignRoutingPlanId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignRoutingPlanId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignRoutingPlanId IDesignToken<DesignRoutingPlanId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a domain artifact reference (kind "domain-ref").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DomainArtifactRefId>))]
public readonly record struct DomainArtifactRefId(StableDesignId Value) : IDesignToken<DomainArtifactRefId>
{
    private const string IdKind = "domain-ref";

    public bool IsKnown => Value.IsKnown;

    public static DomainArtifactRefId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DomainArtifactRefId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DomainArtifactRefId IDesignToken<DomainArtifactRefId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a board region (kind "region").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRegionId>))]
public readonly record struct DesignRegionId(StableDesignId Value) : IDesignToken<DesignRegionId>
{
    private const string IdKind = "region";

    public bool IsKnown => Value.IsKnown;

    public static DesignRegionId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignRegionId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignRegionId IDesignToken<DesignRegionId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a copper zone (kind "zone").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignZoneId>))]
public readonly record struct DesignZoneId(StableDesignId Value) : IDesignToken<DesignZoneId>
{
    private const string IdKind = "zone";

    public bool IsKnown => Value.IsKnown;

    public static DesignZoneId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignZoneId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignZoneId IDesignToken<DesignZoneId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical bus (kind "bus").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignBusId>))]
public readonly record struct DesignBusId(StableDesignId Value) : IDesignToken<DesignBusId>
{
    private const string IdKind = "bus";

    public bool IsKnown => Value.IsKnown;

    public static DesignBusId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignBusId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignBusId IDesignToken<DesignBusId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of an electrical domain crossing (kind "domain-crossing").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignDomainCrossingId>))]
public readonly record struct DesignDomainCrossingId(StableDesignId Value) : IDesignToken<DesignDomainCrossingId>
{
    private const string IdKind = "domain-crossing";

    public bool IsKnown => Value.IsKnown;

    public static DesignDomainCrossingId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    public static DesignDomainCrossingId Derive(PackageId packageId, CreationKey key) =>
        Derive(packageId, IdentityScope.ForPackage(packageId), key);

    static DesignDomainCrossingId IDesignToken<DesignDomainCrossingId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}
