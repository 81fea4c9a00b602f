/*
 * Defines one strongly typed identity per kind of design object, each a readonly record struct
 * wrapping a StableDesignId, so ids of different kinds cannot be swapped by mistake even when
 * their underlying values are equal. Most types pair a private kind string with a Derive factory
 * that passes the package, that kind, a scope and a creation key to StableIdDerivation.Derive.
 * Some types have no kind string or Derive and can only wrap an existing value or be parsed. Every
 * type is read and written in JSON through DesignTokenJsonConverter, which reaches each type's
 * ParseToken through the IDesignToken interface.
 */
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Contracts;

/// <summary>Stable identity of a logical module (kind "module").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignModuleId>))]
public readonly record struct DesignModuleId(StableDesignId Value) : IDesignToken<DesignModuleId>
{
    /// <summary>
    /// Passed to StableIdDerivation.Derive as the kind, so a module and a port derived from the
    /// same package, scope and key get different derivation inputs; editing this string changes the
    /// input for every module id derived afterwards.
    /// </summary>
    private const string IdKind = "module";

    /// <summary>
    /// Delegates to the wrapped value; constructors such as DesignOperation's test IsKnown and
    /// throw on an unknown id, so a default-constructed id is refused there.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    /// <summary>
    /// The caller picks the scope; the result of StableIdDerivation.Derive is wrapped as it comes
    /// back, with no IsKnown check in this method.
    /// </summary>
    public static DesignModuleId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    /// <summary>
    /// Implemented explicitly as a static interface member, so it cannot be called as
    /// DesignModuleId.ParseToken and is reachable only through a type parameter constrained to
    /// IDesignToken, as in DesignTokenJsonConverter; parsing and its failures come from
    /// StableDesignId.Parse unchanged.
    /// </summary>
    static DesignModuleId IDesignToken<DesignModuleId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    /// <summary>
    /// Overrides the generated record form, which would print the type name and Value in braces, so
    /// interpolation and logs show the bare id text, the same text ParseToken reads back.
    /// </summary>
    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical interface (kind "interface").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignInterfaceId>))]
public readonly record struct DesignInterfaceId(StableDesignId Value) : IDesignToken<DesignInterfaceId>
{
    /// <summary>
    /// Kind string fed to derivation; it differs from every other kind in this file, so equal
    /// package, scope and key still give a distinct derivation input for interfaces.
    /// </summary>
    private const string IdKind = "interface";

    public bool IsKnown => Value.IsKnown;

    public static DesignInterfaceId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    /// <summary>
    /// Same explicit static form as the other types; the JSON converter for DesignInterfaceId
    /// reaches it through the interface constraint.
    /// </summary>
    static DesignInterfaceId IDesignToken<DesignInterfaceId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical port (kind "port").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignPortId>))]
public readonly record struct DesignPortId(StableDesignId Value) : IDesignToken<DesignPortId>
{
    /// <summary>
    /// Kind input for port ids; ports derive with the caller's scope like modules and interfaces.
    /// </summary>
    private const string IdKind = "port";

    public bool IsKnown => Value.IsKnown;

    public static DesignPortId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignPortId IDesignToken<DesignPortId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical part (kind "part").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignPartId>))]
public readonly record struct DesignPartId(StableDesignId Value) : IDesignToken<DesignPartId>
{
    /// <summary>
    /// Kind input for part ids.
    /// </summary>
    private const string IdKind = "part";

    public bool IsKnown => Value.IsKnown;

    public static DesignPartId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignPartId IDesignToken<DesignPartId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical pin (kind "pin").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignPinId>))]
public readonly record struct DesignPinId(StableDesignId Value) : IDesignToken<DesignPinId>
{
    /// <summary>
    /// Kind input for pin ids.
    /// </summary>
    private const string IdKind = "pin";

    public bool IsKnown => Value.IsKnown;

    public static DesignPinId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignPinId IDesignToken<DesignPinId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    /// <summary>
    /// The only type here with an implicit conversion, so a DesignPinId can be passed directly
    /// where a single StableDesignId is expected, for example as one element added to an
    /// operation's target list; every other kind needs an explicit .Value.
    /// </summary>
    public static implicit operator StableDesignId(DesignPinId id) => id.Value;

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical net (kind "net").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignNetId>))]
public readonly record struct DesignNetId(StableDesignId Value) : IDesignToken<DesignNetId>
{
    /// <summary>
    /// Kind input for net ids; Undetermined below is the default value, which is not derived at
    /// all.
    /// </summary>
    private const string IdKind = "net";

    /// <summary>No net chosen yet: the unknown id.</summary>
    public static DesignNetId Undetermined => default;

    public bool IsKnown => Value.IsKnown;

    /// <summary>
    /// Derivation is unaffected by Undetermined; a derived net id is what replaces the default once
    /// a net is chosen.
    /// </summary>
    public static DesignNetId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignNetId IDesignToken<DesignNetId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a no-connect intent (kind "no-connect").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignNoConnectId>))]
public readonly record struct DesignNoConnectId(StableDesignId Value) : IDesignToken<DesignNoConnectId>
{
    /// <summary>
    /// The kind contains a hyphen, as do trace-edge, authoritative-input, change-set, board-plan,
    /// placement-plan and domain-ref; the exact text is what derivation receives.
    /// </summary>
    private const string IdKind = "no-connect";

    public bool IsKnown => Value.IsKnown;

    public static DesignNoConnectId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignNoConnectId IDesignToken<DesignNoConnectId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical power rail (kind "rail").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRailId>))]
public readonly record struct DesignRailId(StableDesignId Value) : IDesignToken<DesignRailId>
{
    /// <summary>
    /// No kind string or Derive exists for rail ids, so a value comes only from wrapping an
    /// existing StableDesignId or from parsing its text.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    static DesignRailId IDesignToken<DesignRailId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a requirement (kind "requirement").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRequirementId>))]
public readonly record struct DesignRequirementId(StableDesignId Value) : IDesignToken<DesignRequirementId>
{
    /// <summary>
    /// Kind input for requirement ids; DesignRequirement's constructor refuses an id whose IsKnown
    /// is false.
    /// </summary>
    private const string IdKind = "requirement";

    public bool IsKnown => Value.IsKnown;

    public static DesignRequirementId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignRequirementId IDesignToken<DesignRequirementId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a requirement trait (kind "requirement-trait").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRequirementTraitId>))]
public readonly record struct DesignRequirementTraitId(StableDesignId Value) : IDesignToken<DesignRequirementTraitId>
{
    /// <summary>
    /// Like DesignRailId, requirement trait ids have no Derive and come only from an existing value
    /// or parsed text.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    static DesignRequirementTraitId IDesignToken<DesignRequirementTraitId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of an assumption (kind "assumption").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignAssumptionId>))]
public readonly record struct DesignAssumptionId(StableDesignId Value) : IDesignToken<DesignAssumptionId>
{
    /// <summary>
    /// Kind input for assumption ids.
    /// </summary>
    private const string IdKind = "assumption";

    public bool IsKnown => Value.IsKnown;

    public static DesignAssumptionId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignAssumptionId IDesignToken<DesignAssumptionId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a recorded decision (kind "decision").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignDecisionId>))]
public readonly record struct DesignDecisionId(StableDesignId Value) : IDesignToken<DesignDecisionId>
{
    /// <summary>
    /// Kind input for decision ids.
    /// </summary>
    private const string IdKind = "decision";

    public bool IsKnown => Value.IsKnown;

    public static DesignDecisionId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignDecisionId IDesignToken<DesignDecisionId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a traceability edge (kind "trace-edge").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignTraceEdgeId>))]
public readonly record struct DesignTraceEdgeId(StableDesignId Value) : IDesignToken<DesignTraceEdgeId>
{
    /// <summary>
    /// Kind input for trace-edge ids.
    /// </summary>
    private const string IdKind = "trace-edge";

    public bool IsKnown => Value.IsKnown;

    public static DesignTraceEdgeId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignTraceEdgeId IDesignToken<DesignTraceEdgeId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a design constraint (kind "constraint").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignConstraintId>))]
public readonly record struct DesignConstraintId(StableDesignId Value) : IDesignToken<DesignConstraintId>
{
    /// <summary>
    /// Constraint ids have no Derive; values come from wrapping or parsing only.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    static DesignConstraintId IDesignToken<DesignConstraintId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of an authoritative input (kind "authoritative-input").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignAuthoritativeInputId>))]
public readonly record struct DesignAuthoritativeInputId(StableDesignId Value) : IDesignToken<DesignAuthoritativeInputId>
{
    /// <summary>
    /// Kind input for authoritative-input ids.
    /// </summary>
    private const string IdKind = "authoritative-input";

    public bool IsKnown => Value.IsKnown;

    public static DesignAuthoritativeInputId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignAuthoritativeInputId IDesignToken<DesignAuthoritativeInputId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a change operation (kind "operation").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignOperationId>))]
public readonly record struct DesignOperationId(StableDesignId Value) : IDesignToken<DesignOperationId>
{
    /// <summary>
    /// Kind input for operation ids.
    /// </summary>
    private const string IdKind = "operation";

    public bool IsKnown => Value.IsKnown;

    /// <summary>
    /// Takes no scope argument: the scope is always IdentityScope.ForPackage of the same package,
    /// so an operation id depends only on the package and the creation key.
    /// </summary>
    public static DesignOperationId Derive(PackageId packageId, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, IdentityScope.ForPackage(packageId), key));

    static DesignOperationId IDesignToken<DesignOperationId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a change set (kind "change-set").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignChangeSetId>))]
public readonly record struct DesignChangeSetId(StableDesignId Value) : IDesignToken<DesignChangeSetId>
{
    private const string IdKind = "change-set";

    public bool IsKnown => Value.IsKnown;

    /// <summary>
    /// Same package-wide scoping as DesignOperationId.Derive; change sets and operations share the
    /// package and key inputs but differ in kind string.
    /// </summary>
    public static DesignChangeSetId Derive(PackageId packageId, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, IdentityScope.ForPackage(packageId), key));

    static DesignChangeSetId IDesignToken<DesignChangeSetId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of the board setup plan (kind "board-plan").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignBoardPlanId>))]
public readonly record struct DesignBoardPlanId(StableDesignId Value) : IDesignToken<DesignBoardPlanId>
{
    /// <summary>
    /// Kind input for board-plan ids.
    /// </summary>
    private const string IdKind = "board-plan";

    public bool IsKnown => Value.IsKnown;

    public static DesignBoardPlanId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignBoardPlanId IDesignToken<DesignBoardPlanId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a placement plan (kind "placement-plan").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignPlacementPlanId>))]
public readonly record struct DesignPlacementPlanId(StableDesignId Value) : IDesignToken<DesignPlacementPlanId>
{
    /// <summary>
    /// Kind input for placement-plan ids.
    /// </summary>
    private const string IdKind = "placement-plan";

    public bool IsKnown => Value.IsKnown;

    public static DesignPlacementPlanId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignPlacementPlanId IDesignToken<DesignPlacementPlanId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a part placement (kind "placement").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignPlacementId>))]
public readonly record struct DesignPlacementId(StableDesignId Value) : IDesignToken<DesignPlacementId>
{
    /// <summary>
    /// Kind input for single placement ids, distinct from the placement-plan kind above.
    /// </summary>
    private const string IdKind = "placement";

    public bool IsKnown => Value.IsKnown;

    public static DesignPlacementId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DesignPlacementId IDesignToken<DesignPlacementId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a routing intent (kind "routing-intent").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRoutingIntentId>))]
public readonly record struct DesignRoutingIntentId(StableDesignId Value) : IDesignToken<DesignRoutingIntentId>
{
    /// <summary>
    /// Routing intent ids have no Derive; values come from wrapping or parsing only.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    static DesignRoutingIntentId IDesignToken<DesignRoutingIntentId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a routing plan (kind "routing-plan").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRoutingPlanId>))]
public readonly record struct DesignRoutingPlanId(StableDesignId Value) : IDesignToken<DesignRoutingPlanId>
{
    /// <summary>
    /// Routing plan ids likewise have no Derive, unlike board and placement plans.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    static DesignRoutingPlanId IDesignToken<DesignRoutingPlanId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a domain artifact reference (kind "domain-ref").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DomainArtifactRefId>))]
public readonly record struct DomainArtifactRefId(StableDesignId Value) : IDesignToken<DomainArtifactRefId>
{
    /// <summary>
    /// Kind input for domain-ref ids; the type name has no Design prefix but follows the same
    /// pattern.
    /// </summary>
    private const string IdKind = "domain-ref";

    public bool IsKnown => Value.IsKnown;

    public static DomainArtifactRefId Derive(PackageId packageId, IdentityScope scope, CreationKey key) =>
        new(StableIdDerivation.Derive(packageId, IdKind, scope, key));

    static DomainArtifactRefId IDesignToken<DomainArtifactRefId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a board region (kind "region").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignRegionId>))]
public readonly record struct DesignRegionId(StableDesignId Value) : IDesignToken<DesignRegionId>
{
    /// <summary>
    /// Region ids have no Derive.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    static DesignRegionId IDesignToken<DesignRegionId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a copper zone (kind "zone").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignZoneId>))]
public readonly record struct DesignZoneId(StableDesignId Value) : IDesignToken<DesignZoneId>
{
    /// <summary>
    /// Zone ids have no Derive.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    static DesignZoneId IDesignToken<DesignZoneId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of a logical bus (kind "bus").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignBusId>))]
public readonly record struct DesignBusId(StableDesignId Value) : IDesignToken<DesignBusId>
{
    /// <summary>
    /// Bus ids have no Derive.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    static DesignBusId IDesignToken<DesignBusId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}

/// <summary>Stable identity of an electrical domain crossing (kind "domain-crossing").</summary>
[JsonConverter(typeof(DesignTokenJsonConverter<DesignDomainCrossingId>))]
public readonly record struct DesignDomainCrossingId(StableDesignId Value) : IDesignToken<DesignDomainCrossingId>
{
    /// <summary>
    /// Domain crossing ids have no Derive; this is the last id type, following the same wrap, parse
    /// and print pattern.
    /// </summary>
    public bool IsKnown => Value.IsKnown;

    static DesignDomainCrossingId IDesignToken<DesignDomainCrossingId>.ParseToken(string text) => new(StableDesignId.Parse(text));

    public override string ToString() => Value.ToString();
}
