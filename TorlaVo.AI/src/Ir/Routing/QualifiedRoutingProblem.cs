/*
 * Defines the immutable records of a compiled routing problem and the problem record that holds
 * them. These records are its input bindings, net materializations, pin endpoints, per-net rules,
 * multi-net obligations, keepouts and compilation issues. Each constructor validates its
 * arguments, throws ArgumentException or ArgumentOutOfRangeException on violation and stores
 * copied, ordered or guarded values. The problem constructor then checks that the bindings and
 * rules close over the affected nets and that the inputs name exactly one source PCB. ComputeHash
 * hashes the problem through CanonicalDesignJson, and SourceBoardArtifact reads the single
 * source-pcb input.
 */
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.AI.Ir.Routing;

/// <summary>
/// One exact routing input: its id, its role (<see cref="QualifiedRoutingV1"/> input roles) and the
/// artifact whose exact bytes the compiler reads.
/// </summary>
internal sealed record QualifiedRoutingInputBinding
{
    /// <summary>
    /// The role is checked against the known input roles only after RequireText has returned it, so
    /// an unknown role throws with the role parameter named.
    /// </summary>
    public QualifiedRoutingInputBinding(string inputId, string role, ArtifactRef artifact)
    {
        InputId = QualifiedRoutingContractGuards.RequireText(inputId, nameof(inputId));
        Role = QualifiedRoutingContractGuards.RequireText(role, nameof(role));
        if (!QualifiedRoutingV1.IsKnownInputRole(Role))
            throw new ArgumentException("Unknown qualified-routing input role.", nameof(role));
        // A null artifact throws; the artifact is stored as given.
        Artifact = artifact ?? throw new ArgumentNullException(nameof(artifact));
    }

    public string InputId { get; }
    public string Role { get; }
    public ArtifactRef Artifact { get; }
}

/// <summary>A logical net and the board net name, code and exact class it materialized as.</summary>
internal sealed record QualifiedRoutingMaterializationBinding
{
    /// <summary>
    /// A net code of zero or below throws, so every materialization names a positive board net
    /// code.
    /// </summary>
    public QualifiedRoutingMaterializationBinding(DesignNetId netId, int netCode, string netName, string netClassName)
    {
        if (!netId.IsKnown) throw new ArgumentException("A materialized net needs its logical id.", nameof(netId));
        if (netCode <= 0) throw new ArgumentOutOfRangeException(nameof(netCode), "Routed nets have a positive board code.");
        NetId = netId;
        NetCode = netCode;
        // Name and class name go through RequireText, and the returned values are what is stored;
        // Compile later compares them ordinally with the project's assignments.
        NetName = QualifiedRoutingContractGuards.RequireText(netName, nameof(netName));
        NetClassName = QualifiedRoutingContractGuards.RequireText(netClassName, nameof(netClassName));
    }

    public DesignNetId NetId { get; }
    public int NetCode { get; }
    public string NetName { get; }
    public string NetClassName { get; }
}

/// <summary>
/// One logical pin endpoint of an affected net bound to its exact footprint (UUID and reference),
/// pad key and materialized pad UUIDs.
/// </summary>
internal sealed record QualifiedRoutingEndpointBinding
{
    /// <summary>
    /// Validates a pin endpoint and stores its pad UUIDs in sorted order.
    /// </summary>
    public QualifiedRoutingEndpointBinding(
        DesignPinId pinId,
        DesignPartId partId,
        DesignNetId netId,
        int netCode,
        Guid footprintId,
        string footprintReference,
        string footprintPadKey,
        IReadOnlyList<Guid> padIds)
    {
        // This single check covers all three ids and names no parameter in the exception.
        if (!pinId.IsKnown || !partId.IsKnown || !netId.IsKnown)
            throw new ArgumentException("An endpoint binding needs known pin, part and net ids.");
        if (netCode <= 0) throw new ArgumentOutOfRangeException(nameof(netCode));
        // An empty footprint Guid is refused, because Compile matches this id against the board
        // footprint that owns each pad.
        if (footprintId == Guid.Empty) throw new ArgumentException("An endpoint names an exact footprint.", nameof(footprintId));
        ArgumentNullException.ThrowIfNull(padIds);
        // An endpoint that names no pad cannot be contacted, so it is refused here.
        if (padIds.Count == 0 || padIds.Contains(Guid.Empty) || padIds.Distinct().Count() != padIds.Count)
            throw new ArgumentException("An endpoint binds one or more distinct pad UUIDs.", nameof(padIds));
        PinId = pinId;
        PartId = partId;
        NetId = netId;
        NetCode = netCode;
        FootprintId = footprintId;
        FootprintReference = QualifiedRoutingContractGuards.RequireText(footprintReference, nameof(footprintReference));
        FootprintPadKey = QualifiedRoutingContractGuards.RequireText(footprintPadKey, nameof(footprintPadKey));
        // Sorting after validation means the same pads passed in any order are stored in the same
        // sequence.
        PadIds = padIds.OrderBy(static value => value).ToArray();
    }

    public DesignPinId PinId { get; }
    public DesignPartId PartId { get; }
    public DesignNetId NetId { get; }
    public int NetCode { get; }
    public Guid FootprintId { get; }
    public string FootprintReference { get; }
    public string FootprintPadKey { get; }
    public IReadOnlyList<Guid> PadIds { get; }
}

/// <summary>
/// The resolved per-net rules: layers, track width, clearance, via tuple and budget, the
/// constraints and inputs they came from, and optional length and electrical limits.
/// </summary>
internal sealed record QualifiedRoutingNetRuleProfile
{
    /// <summary>
    /// Validates and normalises one net's routing rules. Several different range failures share one
    /// exception parameter name.
    /// </summary>
    public QualifiedRoutingNetRuleProfile(
        DesignNetId netId,
        IReadOnlyList<DesignConstraintId> sourceConstraintIds,
        IReadOnlyList<string> allowedLayerKeys,
        long trackWidthNm,
        long clearanceNm,
        string viaType,
        long viaDiameterNm,
        long viaDrillNm,
        int viaBudget,
        IReadOnlyList<string> sourceInputIds,
        long? minimumLengthNm,
        long? maximumLengthNm,
        string? maximumCurrentAmps,
        string? targetImpedanceOhms)
    {
        if (!netId.IsKnown) throw new ArgumentException("A net rule needs its logical net.", nameof(netId));
        ArgumentNullException.ThrowIfNull(sourceConstraintIds);
        // An empty list or a repeated constraint id throws before any sorting happens.
        if (sourceConstraintIds.Count == 0 || sourceConstraintIds.Distinct().Count() != sourceConstraintIds.Count)
            throw new ArgumentException("A net rule names one or more distinct source constraints.", nameof(sourceConstraintIds));
        // Track width, via diameter and via drill must be positive, clearance may be zero and the
        // via budget may be zero. Every failure here reports trackWidthNm as the parameter.
        if (trackWidthNm <= 0 || clearanceNm < 0 || viaDiameterNm <= 0 || viaDrillNm <= 0 || viaBudget < 0)
            throw new ArgumentOutOfRangeException(nameof(trackWidthNm), "Net-rule geometry must be positive and budgets non-negative.");
        // The diameter must strictly exceed the drill: 600 over 300 passes, while 300 over 300
        // throws.
        if (viaDiameterNm <= viaDrillNm)
            throw new ArgumentException("A via diameter must exceed its drill.", nameof(viaDiameterNm));
        if (!QualifiedRoutingV1.IsKnownViaType(viaType))
            throw new ArgumentException("Unknown via type.", nameof(viaType));
        // Either limit may be null, the minimum may be zero, the maximum must be positive and
        // equal limits pass. For example, 0..0 throws because the maximum is not positive, and
        // 500..400 throws because the limits are out of order.
        if (minimumLengthNm is < 0 || maximumLengthNm is <= 0 ||
            (minimumLengthNm is { } min && maximumLengthNm is { } max && min > max))
            throw new ArgumentOutOfRangeException(nameof(maximumLengthNm), "Length limits must be ordered and positive.");
        NetId = netId;
        // Constraint ids are ordered by their string form with ordinal comparison, not by their
        // own ordering.
        SourceConstraintIds = sourceConstraintIds.OrderBy(static value => value.ToString(), StringComparer.Ordinal).ToArray();
        // The layer keys and source input ids go through FreezeTokens with requireNonEmpty set,
        // and the values it returns are what is stored.
        AllowedLayerKeys = QualifiedRoutingContractGuards.FreezeTokens(allowedLayerKeys, nameof(allowedLayerKeys), requireNonEmpty: true);
        TrackWidthNm = trackWidthNm;
        ClearanceNm = clearanceNm;
        ViaType = viaType;
        ViaDiameterNm = viaDiameterNm;
        ViaDrillNm = viaDrillNm;
        ViaBudget = viaBudget;
        SourceInputIds = QualifiedRoutingContractGuards.FreezeTokens(sourceInputIds, nameof(sourceInputIds), requireNonEmpty: true);
        MinimumLengthNm = minimumLengthNm;
        MaximumLengthNm = maximumLengthNm;
        // A null limit stays null; otherwise the value returned by RequireCanonicalPositiveDecimal
        // is stored.
        MaximumCurrentAmps = maximumCurrentAmps is null ? null
            : QualifiedRoutingContractGuards.RequireCanonicalPositiveDecimal(maximumCurrentAmps, nameof(maximumCurrentAmps));
        TargetImpedanceOhms = targetImpedanceOhms is null ? null
            : QualifiedRoutingContractGuards.RequireCanonicalPositiveDecimal(targetImpedanceOhms, nameof(targetImpedanceOhms));
    }

    public DesignNetId NetId { get; }
    public IReadOnlyList<DesignConstraintId> SourceConstraintIds { get; }
    public IReadOnlyList<string> AllowedLayerKeys { get; }
    public long TrackWidthNm { get; }
    public long ClearanceNm { get; }
    public string ViaType { get; }
    public long ViaDiameterNm { get; }
    public long ViaDrillNm { get; }
    public int ViaBudget { get; }
    public IReadOnlyList<string> SourceInputIds { get; }
    public long? MinimumLengthNm { get; }
    public long? MaximumLengthNm { get; }
    public string? MaximumCurrentAmps { get; }
    public string? TargetImpedanceOhms { get; }
}

/// <summary>
/// A multi-net routing obligation (differential pair, length group, plane assignment or return
/// path): the nets it binds and the constraints it was compiled from.
/// </summary>
internal sealed record QualifiedRoutingNetObligation(
    IReadOnlyList<DesignNetId> NetIds,
    IReadOnlyList<DesignConstraintId> SourceConstraintIds);

/// <summary>An excluded region compiled into a routing keepout, with its source constraints.</summary>
internal sealed record QualifiedRoutingKeepout(
    DesignRegionId RegionId,
    IReadOnlyList<DesignConstraintId> SourceConstraintIds);

/// <summary>One compilation finding: code, disposition, subject (an id or null) and diagnostic.</summary>
internal sealed record QualifiedRoutingCompilationIssue(
    QualifiedRoutingCompilationIssueCode Code,
    QualifiedRoutingCompilationIssueDisposition Disposition,
    string? Subject,
    string Diagnostic);

/// <summary>
/// The compiled, immutable routing problem (schema <see cref="QualifiedRoutingV1.ProblemSchemaId"/>):
/// the exact source revision, routing intent, input closure, net bindings, physical closure and
/// net rules every later stage (generation, verification, ranking, finalization) binds by hash.
/// </summary>
internal sealed record QualifiedRoutingProblem
{
    /// <summary>
    /// Validates identities, freezes every list and then checks how the bindings relate to one
    /// another. Any violation throws before an instance exists.
    /// </summary>
    public QualifiedRoutingProblem(
        string schemaId,
        int schemaVersion,
        PackageId packageId,
        DesignBoardPlanId boardPlanId,
        DesignRevisionHash sourceDesignRevisionHash,
        DesignRoutingIntentId routingIntentId,
        ArtifactHash routingIntentHash,
        string compilerId,
        string compilerVersion,
        string routerId,
        string routerVersion,
        string policyId,
        string policyVersion,
        IReadOnlyList<DesignNetId> affectedNetIds,
        IReadOnlyList<QualifiedRoutingInputBinding> inputs,
        IReadOnlyList<QualifiedRoutingMaterializationBinding> materializationBindings,
        IReadOnlyList<QualifiedRoutingEndpointBinding> endpointBindings,
        QualifiedRoutingPhysicalClosure physicalClosure,
        IReadOnlyList<QualifiedRoutingNetRuleProfile> netRules,
        IReadOnlyList<QualifiedRoutingNetObligation>? differentialPairs,
        IReadOnlyList<QualifiedRoutingNetObligation>? lengthGroups,
        IReadOnlyList<QualifiedRoutingNetObligation>? planeAssignments,
        IReadOnlyList<QualifiedRoutingNetObligation>? returnPaths,
        IReadOnlyList<QualifiedRoutingKeepout>? keepouts)
    {
        // The schema id is compared ordinally and the version exactly, so a problem built for
        // another schema cannot be created.
        if (!string.Equals(schemaId, QualifiedRoutingV1.ProblemSchemaId, StringComparison.Ordinal) ||
            schemaVersion != QualifiedRoutingV1.ProblemSchemaVersion)
            throw new ArgumentException("Unsupported qualified-routing problem schema.", nameof(schemaId));
        // All five authority identities must be known; a single unknown one throws.
        if (!packageId.IsKnown || !boardPlanId.IsKnown || !sourceDesignRevisionHash.IsKnown ||
            !routingIntentId.IsKnown || !routingIntentHash.IsKnown)
            throw new ArgumentException("A routing problem binds complete authority identities.");
        SchemaId = schemaId;
        SchemaVersion = schemaVersion;
        PackageId = packageId;
        BoardPlanId = boardPlanId;
        SourceDesignRevisionHash = sourceDesignRevisionHash;
        RoutingIntentId = routingIntentId;
        RoutingIntentHash = routingIntentHash;
        CompilerId = QualifiedRoutingContractGuards.RequireText(compilerId, nameof(compilerId));
        CompilerVersion = QualifiedRoutingContractGuards.RequireText(compilerVersion, nameof(compilerVersion));
        RouterId = QualifiedRoutingContractGuards.RequireText(routerId, nameof(routerId));
        RouterVersion = QualifiedRoutingContractGuards.RequireText(routerVersion, nameof(routerVersion));
        PolicyId = QualifiedRoutingContractGuards.RequireText(policyId, nameof(policyId));
        PolicyVersion = QualifiedRoutingContractGuards.RequireText(policyVersion, nameof(policyVersion));
        // The affected nets and the input, materialization, endpoint and rule lists are frozen
        // with a key each: a net's string form, an input id or a pin id. Every one of them is
        // required to be non-empty.
        AffectedNetIds = QualifiedRoutingContractGuards.FreezeValueSet(affectedNetIds, static value => value.ToString(), nameof(affectedNetIds), requireNonEmpty: true);
        Inputs = QualifiedRoutingContractGuards.FreezeSet(inputs, static value => value.InputId, nameof(inputs), requireNonEmpty: true);
        MaterializationBindings = QualifiedRoutingContractGuards.FreezeSet(materializationBindings, static value => value.NetId.ToString(), nameof(materializationBindings), requireNonEmpty: true);
        EndpointBindings = QualifiedRoutingContractGuards.FreezeSet(endpointBindings, static value => value.PinId.ToString(), nameof(endpointBindings), requireNonEmpty: true);
        PhysicalClosure = physicalClosure ?? throw new ArgumentNullException(nameof(physicalClosure));
        NetRules = QualifiedRoutingContractGuards.FreezeSet(netRules, static value => value.NetId.ToString(), nameof(netRules), requireNonEmpty: true);
        // Null optional obligation and keepout lists become empty arrays, and non-null ones are
        // copied into new arrays.
        DifferentialPairs = (differentialPairs ?? []).ToArray();
        LengthGroups = (lengthGroups ?? []).ToArray();
        PlaneAssignments = (planeAssignments ?? []).ToArray();
        ReturnPaths = (returnPaths ?? []).ToArray();
        Keepouts = (keepouts ?? []).ToArray();

        // Every affected net has exactly one materialization and one rule, and every endpoint and
        // binding names an affected net, so no stage can meet a net the problem does not close.
        var affected = AffectedNetIds.ToHashSet();
        // Materializations and rules must name exactly the affected nets, and every endpoint must
        // name an affected net. Each affected net also needs at least two endpoints, so a net with
        // a single pin throws.
        if (!affected.SetEquals(MaterializationBindings.Select(static value => value.NetId)) ||
            !affected.SetEquals(NetRules.Select(static value => value.NetId)) ||
            EndpointBindings.Any(value => !affected.Contains(value.NetId)) ||
            affected.Any(net => EndpointBindings.Count(value => value.NetId == net) < 2))
            throw new ArgumentException("Routing bindings and rules do not close over the affected nets.");
        // Exactly one input may have the source-pcb role, and each singleton role may appear at
        // most once; other roles may repeat.
        if (Inputs.Count(static value => value.Role == QualifiedRoutingV1.InputSourcePcb) != 1 ||
            Inputs.Where(static value => QualifiedRoutingV1.IsSingletonInputRole(value.Role))
                .GroupBy(static value => value.Role).Any(static group => group.Count() != 1))
            throw new ArgumentException("Routing inputs need one source PCB and singleton roles once.", nameof(inputs));
    }

    public string SchemaId { get; }
    public int SchemaVersion { get; }
    public PackageId PackageId { get; }
    public DesignBoardPlanId BoardPlanId { get; }
    public DesignRevisionHash SourceDesignRevisionHash { get; }
    public DesignRoutingIntentId RoutingIntentId { get; }
    public ArtifactHash RoutingIntentHash { get; }
    public string CompilerId { get; }
    public string CompilerVersion { get; }
    public string RouterId { get; }
    public string RouterVersion { get; }
    public string PolicyId { get; }
    public string PolicyVersion { get; }
    /// <summary>
    /// These hold the frozen copies made in the constructor; the obligation and keepout lists are
    /// never null, even when the caller passed null.
    /// </summary>
    public IReadOnlyList<DesignNetId> AffectedNetIds { get; }
    public IReadOnlyList<QualifiedRoutingInputBinding> Inputs { get; }
    public IReadOnlyList<QualifiedRoutingMaterializationBinding> MaterializationBindings { get; }
    public IReadOnlyList<QualifiedRoutingEndpointBinding> EndpointBindings { get; }
    public QualifiedRoutingPhysicalClosure PhysicalClosure { get; }
    public IReadOnlyList<QualifiedRoutingNetRuleProfile> NetRules { get; }
    public IReadOnlyList<QualifiedRoutingNetObligation> DifferentialPairs { get; }
    public IReadOnlyList<QualifiedRoutingNetObligation> LengthGroups { get; }
    public IReadOnlyList<QualifiedRoutingNetObligation> PlaneAssignments { get; }
    public IReadOnlyList<QualifiedRoutingNetObligation> ReturnPaths { get; }
    public IReadOnlyList<QualifiedRoutingKeepout> Keepouts { get; }

    /// <summary>The exact source-PCB artifact, read from the single source-pcb input.</summary>
    [JsonIgnore]
    public ArtifactRef SourceBoardArtifact =>
        Inputs.Single(static value => value.Role == QualifiedRoutingV1.InputSourcePcb).Artifact;

    /// <summary>SHA-256 of the canonical problem JSON; every later stage binds this value.</summary>
    internal ArtifactHash ComputeHash() => CanonicalDesignJson.ComputeHash(this);
}
