namespace TorlaVo.AI.Ir;

/// <summary>One schema-defined ranking input.</summary>
internal enum SchematicRankingKey
{
    /// <summary>
    /// Ranking inputs; CandidateId is last so ties on every metric still break deterministically.
    /// </summary>
    HumanLikePenalty,
    AggregateDqaMilli,
    PaperAreaSquareIu,
    OccupiedAreaSquareIu,
    WireLengthIu,
    CandidateId,
}

/// <summary>Every distinct reason a built retained candidate can decline unsealed binding.</summary>
internal enum SchematicRetainedBuildBindingFailure
{
    /// <summary>
    /// None is the zero default and means binding did not fail.
    /// </summary>
    None,
    MissingIdentity,
    PrematureConcreteIdentity,
    RuntimeNotDeterministic,
    AttemptNotRetained,
    ForeignAttempt,
    Cancelled,
    InputChanged,
    ContextMismatch,
    AssetMismatch,
    AuthorityMissing,
    AuthorityIdentityMismatch,
}

/// <summary>Outcome of a single retained-candidate build/read-back; independent of identity binding.</summary>
internal enum SchematicRetainedBuildDisposition
{
    /// <summary>The candidate's production build and strict artifact read-back succeeded and remain unsealed evidence.</summary>
    BuiltUnsealed,

    /// <summary>The candidate's input was rejected.</summary>
    InputRejected,

    /// <summary>Cancellation stopped the build.</summary>
    Cancelled,

    /// <summary>The artifact read-back rejected the candidate.</summary>
    ReadBackRejected,
}

/// <summary>Explicit binding state of the three reserved identity slots.</summary>
internal enum SchematicRetainedBuildIdentityBindingState
{
    /// <summary>All three slots hold the reserved placeholder; nothing concrete is bound.</summary>
    UnboundPlaceholder,

    /// <summary>Every slot holds a concrete identity.</summary>
    Bound,
}

/// <summary>The exhaustive set of reserved identity slots.</summary>
internal enum SchematicRetainedBuildIdentitySlotKind
{
    /// <summary>
    /// Each slot must hold either the reserved placeholder or a concrete identity, as
    /// SchematicRetainedBuildIdentityBindingState records.
    /// </summary>
    ReadabilityMetric,
    ReadabilityPolicy,
    ProductionEvaluator,
}

/// <summary>Whether an unsealed build may ever enter promotion; there is exactly one value.</summary>
internal enum SchematicRetainedBuildPromotionEligibility
{
    /// <summary>No candidate is promotion-eligible from a build/read-back alone.</summary>
    BlockedUnsealed,
}

/// <summary>Seal state of a retained build's evidence; there is exactly one value.</summary>
internal enum SchematicRetainedBuildSealState
{
    /// <summary>The evidence is unsealed.</summary>
    Unsealed,
}
