namespace TorlaVo.AI.Ir;

/// <summary>One source row's qualification disposition within the qualified frontier.</summary>
internal enum SchematicFinalistSourceCandidateDisposition
{
    /// <summary>The source attempt is retained.</summary>
    Retained = 0,

    /// <summary>The semantic-candidate boundary rejected the attempt with no proposal.</summary>
    PlannerRejected = 1,

    /// <summary>The hard plan gates rejected the attempt after the semantic proposal.</summary>
    HardPlanRejected = 2,

    /// <summary>A retained attempt is a proven semantic duplicate of an earlier attempt.</summary>
    SemanticDuplicate = 3,
}

/// <summary>
/// Reasons a schematic occurrence fails the production readability check, mainly text overlap and
/// field ownership.
/// </summary>
internal enum SchematicProductionOccurrenceReadabilityIssueCode
{
    SceneIncomplete,
    RendererBindingMismatch,
    ScopeExcluded,
    MetricBindingMismatch,
    MetricCensusMismatch,
    TextWireOverlap,
    ForeignTextOverlap,
    FieldOwnerUnresolved,
    FieldCloserToForeignBody,
    FieldOwnerRayIntercepted,
    FieldInkOverlapsOwnerBody,
    ReferenceValueInkOverlap,
}

/// <summary>
/// Indeterminate means the check could not decide, and is not a pass.
/// </summary>
internal enum SchematicProductionOccurrenceReadabilityStatus
{
    Pass,
    Reject,
    Indeterminate,
}
