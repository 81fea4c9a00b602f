/*
 * Contracts and vocabularies for schematic layout planning: pose roles and decoupling-owner
 * resolution for components, and geometry queries for pins and symbol boxes. A factory-created
 * build invocation and a candidate evaluator each expose a policy snapshot. Enums record asset
 * resolution, composition attempts, occurrence outcomes, repair modes and symbol text conventions.
 */
using TorlaVo.Core.DesignQuality;
using TorlaVo.Core.Geometry;
using TorlaVo.Core.Model.Schematic;

namespace TorlaVo.AI.Ir.Layout;

public enum ComponentPoseRole
{
    Decoupling,
    Shunt,
    Pullup,
    Series,
    Divider,
}

public enum DecouplingOwnerResolutionKind
{
    Explicit,
    UniqueElectrical,
    Ambiguous,
    NoCompatibleOwner,
    InvalidExplicit,
}

public interface IEffectiveSymbolVariantGeometry
{
    /// <summary>
    /// Returns whether an effective symbol variant qualifies for the part and passes it out through
    /// variant, so callers should read variant only when the result is true.
    /// </summary>
    bool TryQualifyEffectiveVariant(DesignPart part, out EffectiveSymbolVariant variant);
}

public interface IPinGeometry
{
    /// <summary>
    /// Orientation and mirror default to zero and None, so a call with only part, pin key and
    /// origin gives the pin position in the unrotated, unmirrored pose.
    /// </summary>
    Vector2L PinPosition(DesignPart part, string pinKey, Vector2L origin, double orientation = 0, MirrorDirection mirror = MirrorDirection.None);

    IReadOnlyList<Vector2L> AllPinPositions(DesignPart part, Vector2L origin, double orientation, MirrorDirection mirror);

    Box2L SymbolBox(DesignPart part, Vector2L origin, double orientation = 0, MirrorDirection mirror = MirrorDirection.None);

    /// <summary>
    /// Unlike SymbolBox, orientation and mirror have no defaults here.
    /// </summary>
    Box2L SymbolGraphicalBodyBox(DesignPart part, Vector2L origin, double orientation, MirrorDirection mirror);

    IReadOnlyList<QualityPin> Pins(DesignPart part, Vector2L origin, double orientation, MirrorDirection mirror);
}

internal interface ISchematicPlanBuildInvocation
{
    /// <summary>
    /// Builds one plan from a composition request, a seed and a vector of choices, and can be
    /// cancelled through the token.
    /// </summary>
    SchematicPlanBuildResult Execute(
        SchematicPlanCompositionRequest request,
        SchematicPlanCompositionSeed seed,
        SchematicPlanChoiceVector choices,
        CancellationToken cancellationToken);
}

internal interface ISchematicPlanBuildInvocationFactory
{
    SchematicPlanBuildInvocationPolicySnapshot Policy { get; }

    ISchematicPlanBuildInvocation Create();
}

internal interface ISchematicPlanCandidateEvaluator
{
    SchematicPlanEvaluationPolicySnapshot Policy { get; }

    /// <summary>
    /// Evaluates one finished plan in the context of its composition attempt request, and the
    /// result is a candidate evaluation.
    /// </summary>
    SchematicPlanCandidateEvaluation Evaluate(
        SchematicPlanCompositionAttemptRequest request,
        SchematicLayoutPlan plan,
        CancellationToken cancellationToken);
}

public enum SchematicCompilerAssetResolution
{
    Resolved,
    Missing,
    Malformed,
    RejectedCycle,
    BoundaryStopped,
}

internal enum SchematicConnectorFeedPresentation
{
    ByWiringMode,
    LabelsOnly,
}

public enum SchematicPlanCompositionAttemptDisposition
{
    Retained,
    PlannerRejected,
    HardPlanRejected,
    SemanticDuplicate,
}

public enum SchematicPlanCompositionDisposition
{
    Completed,
    AllCandidatesRejected,
    GlobalFrontierTruncated,
}

/// <summary>
/// Has a single member, so PlanIntegrityOnly is also the default value of this type.
/// </summary>
public enum SchematicPlanEvaluationCoverage
{
    PlanIntegrityOnly,
}

/// <summary>
/// Likewise has a single member, so Unbound is the default.
/// </summary>
public enum SchematicPlanEvaluationDimensionBinding
{
    Unbound,
}

public enum SchematicPlanExecutionAuthorityClass
{
    Foundation,
    Test,
}

internal enum SchematicPlanLocalLabelReadabilityOutcome
{
    CleanUnchanged,
    Repaired,
    Abstained,
}

public enum SchematicPlanOccurrenceDisposition
{
    Realized,
    OccurrenceNotRealized,
    CandidateUnavailable,
    CandidateDomainChanged,
    LocalGeometryRejected,
}

public enum SchematicPlanOccurrencePhase
{
    Measurement,
    Realization,
}

internal enum SchematicPlanRepairMode
{
    None,
    Deterministic,
    DeterministicThenAuthor,
}

public enum SchematicPostprocessContextBinding
{
    Incomplete,
    ExplicitlyBound,
}

internal enum SchematicRepairRejectionReason
{
    Unreachable,
    CollisionRefused,
    VacatedPointRetained,
    NewIntegrityClass,
}

public enum SymbolTextConvention
{
    Stacked,
    ValueRightOfBody,
    StackedAbove,
}
