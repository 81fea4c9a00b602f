/*
 * Models design constraints and decides which of them the v1 compilers can qualify. A
 * ConstraintSet holds DesignConstraint records, and each constraint holds a
 * DesignConstraintPayload. Their constructors check arguments and copy lists into read-only
 * arrays, so a set that constructs is already internally consistent. AssessSupport then walks the
 * constraints and gives each at most one reason for being unsupported. It combines those reasons
 * with a schema check into a ConstraintSetSupport, whose IsQualifiable gives the final answer.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Logical;
using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Core.Design.Constraints;

/// <summary>
/// What a constraint asks for. Each member is optional; a constraint kind reads the ones it
/// defines: required and allowed values, a quantity, range or tolerance, a geometry or definition
/// artifact, a reference object and related objects, a maximum count or a required state.
/// </summary>
public sealed record DesignConstraintPayload : ExtensibleDesignRecord
{
    /// <summary>
    /// Deserialization goes through this constructor, so parsed JSON meets the same checks. Absent
    /// members become null or, for lists, an empty array; Freeze copies every list, so later
    /// changes to the caller's list cannot reach the payload.
    /// </summary>
    [JsonConstructor]
    public DesignConstraintPayload(
        IReadOnlyList<string>? requiredValues = null,
        IReadOnlyList<string>? allowedValues = null,
        DesignQuantity? quantity = null,
        DesignRange? range = null,
        DesignQuantity? tolerance = null,
        ArtifactRef? geometryArtifact = null,
        StableDesignId? referenceId = null,
        IReadOnlyList<StableDesignId>? relatedIds = null,
        int? maxCount = null,
        string? requiredState = null,
        ArtifactRef? definitionArtifact = null,
        IReadOnlyList<ArtifactRef>? provenance = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        // A null reference is allowed; the pattern matches only non-null values, so only a present
        // but unknown ID is rejected.
        if (referenceId is { IsKnown: false }) throw new ArgumentException("Reference ID cannot be unknown.", nameof(referenceId));
        // The lifted comparison is false for null, so a missing maximum passes; zero is accepted
        // and only negative values throw.
        if (maxCount < 0) throw new ArgumentOutOfRangeException(nameof(maxCount), "A maximum count cannot be negative.");
        RequiredValues = ContractPrimitives.Freeze(requiredValues);
        AllowedValues = ContractPrimitives.Freeze(allowedValues);
        Quantity = quantity;
        Range = range;
        Tolerance = tolerance;
        GeometryArtifact = geometryArtifact;
        ReferenceId = referenceId;
        RelatedIds = ContractPrimitives.Freeze(relatedIds);
        // This runs on the frozen copy, so a null relatedIds gives an empty list and passes, while
        // a single unknown entry rejects the whole payload.
        if (RelatedIds.Any(id => !id.IsKnown)) throw new ArgumentException("Related IDs must be known.", nameof(relatedIds));
        MaxCount = maxCount;
        RequiredState = ContractPrimitives.OptionalText(requiredState, nameof(requiredState));
        DefinitionArtifact = definitionArtifact;
        Provenance = ContractPrimitives.Freeze(provenance);
    }

    [CanonicalCollection(CanonicalCollectionSemantics.Ordered)]
    public IReadOnlyList<string> RequiredValues { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<string> AllowedValues { get; }

    public DesignQuantity? Quantity { get; }

    public DesignRange? Range { get; }

    public DesignQuantity? Tolerance { get; }

    public ArtifactRef? GeometryArtifact { get; }

    public StableDesignId? ReferenceId { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<StableDesignId> RelatedIds { get; }

    public int? MaxCount { get; }

    public string? RequiredState { get; }

    public ArtifactRef? DefinitionArtifact { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<ArtifactRef> Provenance { get; }
}

/// <summary>
/// One design constraint: its kind, the objects it targets, whether it is mandatory or advisory
/// (applicability), hard or soft (strength), and its payload.
/// </summary>
public sealed record DesignConstraint : ExtensibleDesignRecord
{
    /// <summary>
    /// Deserialization uses this constructor too, so a parsed constraint meets the same rules: a
    /// known ID, a non-blank kind, applicability and strength, known targets and a payload.
    /// </summary>
    [JsonConstructor]
    public DesignConstraint(
        DesignConstraintId id,
        string kind,
        IReadOnlyList<StableDesignId> targets,
        string applicability,
        string strength,
        DesignConstraintPayload payload,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        if (!id.IsKnown) throw new ArgumentException("Constraint ID must be known.", nameof(id));
        Id = id;
        Kind = ContractPrimitives.RequireText(kind, nameof(kind));
        Targets = ContractPrimitives.Freeze(targets);
        // Targets may be empty; only an unknown entry in the frozen copy is rejected.
        if (Targets.Any(target => !target.IsKnown)) throw new ArgumentException("Constraint targets must be known.", nameof(targets));
        // Applicability and strength only need to be non-blank here. Values outside
        // mandatory/advisory and hard/soft are accepted and left for AssessSupport to report.
        Applicability = ContractPrimitives.RequireText(applicability, nameof(applicability));
        Strength = ContractPrimitives.RequireText(strength, nameof(strength));
        // The payload is required even when a kind reads none of its members; an all-default
        // DesignConstraintPayload constructs and serves that case.
        Payload = payload ?? throw new ArgumentNullException(nameof(payload));
    }

    public DesignConstraintId Id { get; }

    public string Kind { get; }

    [CanonicalCollection(CanonicalCollectionSemantics.Set)]
    public IReadOnlyList<StableDesignId> Targets { get; }

    public string Applicability { get; }

    public string Strength { get; }

    public DesignConstraintPayload Payload { get; }
}

/// <summary>A constraint the v1 compilers cannot qualify, and whether that blocks qualification.</summary>
public sealed record UnsupportedConstraint(DesignConstraintId ConstraintId, string Reason, bool BlocksQualification);

/// <summary>Outcome of <see cref="ConstraintSet.AssessSupport"/>.</summary>
public sealed record ConstraintSetSupport(bool IsSchemaSupported, IReadOnlyList<UnsupportedConstraint> UnsupportedConstraints)
{
    /// <summary>True when the schema is supported and no unsupported constraint blocks qualification.</summary>
    public bool IsQualifiable => IsSchemaSupported && UnsupportedConstraints.All(value => !value.BlocksQualification);
}

/// <summary>The design's constraints.</summary>
public sealed record ConstraintSet : ExtensibleDesignRecord
{
    public const string V1SchemaId = "torlavo.design.constraint-set";
    public const string V1SchemaVersion = "v1";

    /// <summary>
    /// Ordinal comparison makes kinds case-sensitive: "placement" is supported, but "Placement" is
    /// reported as unsupported.
    /// </summary>
    private static readonly HashSet<string> SupportedKinds = new(StringComparer.Ordinal)
    {
        "decoupling", "electrical", "net-class", "side", "signal", "package", "placement", "keepout"
    };

    [JsonConstructor]
    public ConstraintSet(
        string schemaId,
        string schemaVersion,
        IReadOnlyList<DesignConstraint>? constraints = null,
        IReadOnlyDictionary<string, JsonElement>? extensionData = null)
        : base(extensionData)
    {
        SchemaId = ContractPrimitives.RequireText(schemaId, nameof(schemaId));
        SchemaVersion = ContractPrimitives.RequireText(schemaVersion, nameof(schemaVersion));
        Constraints = ContractPrimitives.Freeze(constraints);
        // Uniqueness uses the ID type's equality. For example, two constraints that both use ID c1
        // throw, and an empty list passes.
        if (Constraints.Select(value => value.Id).Distinct().Count() != Constraints.Count)
            throw new ArgumentException("Constraint IDs must be unique.", nameof(constraints));
    }

    public string SchemaId { get; }

    public string SchemaVersion { get; }

    /// <summary>
    /// Tagged for canonical serialization as a set keyed on id; the uniqueness check in the
    /// constructor keeps that key unique.
    /// </summary>
    [CanonicalCollection(CanonicalCollectionSemantics.Set, "id")]
    public IReadOnlyList<DesignConstraint> Constraints { get; }

    /// <summary>
    /// Lists every constraint of an unsupported kind, applicability or strength, or carrying
    /// unknown members. Such a constraint blocks qualification when it is mandatory; an advisory
    /// one is only reported.
    /// </summary>
    public ConstraintSetSupport AssessSupport()
    {
        var unsupported = new List<UnsupportedConstraint>();
        foreach (var constraint in Constraints)
        {
            // The checks run in order and the first failure wins, so each constraint gets at most
            // one reason. For example, kind "thermal" with applicability "optional" is reported
            // only for its kind.
            var reason =
                !SupportedKinds.Contains(constraint.Kind) ? $"Constraint kind '{constraint.Kind}' is not supported." :
                constraint.Applicability is not ("mandatory" or "advisory") ? $"Applicability '{constraint.Applicability}' is not supported." :
                constraint.Strength is not ("hard" or "soft") ? $"Strength '{constraint.Strength}' is not supported." :
                constraint.ExtensionData.Count != 0 || constraint.Payload.ExtensionData.Count != 0 ? "The constraint carries unknown members." :
                null;
            // Blocking depends on applicability alone, and only exactly "advisory" is exempt. So
            // the "optional" constraint above blocks, as does a constraint with any other
            // unsupported applicability value.
            if (reason is not null)
                unsupported.Add(new UnsupportedConstraint(constraint.Id, reason, constraint.Applicability != "advisory"));
        }
        // The set itself must also carry no extension data. This check is independent of the
        // constraints, and IsQualifiable needs both it and the absence of any blocking entry.
        var schemaSupported = SchemaId == V1SchemaId && SchemaVersion == V1SchemaVersion && ExtensionData.Count == 0;
        return new ConstraintSetSupport(schemaSupported, unsupported);
    }
}
