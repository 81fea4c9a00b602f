namespace TorlaVo.AI.Ir;

/// <summary>
/// Closed finalist-engine issue vocabulary.
/// </summary>
internal enum SchematicProductionFinalistEngineIssueCode
{
    /// <summary>
    /// Top-level engine failure, one per stage plus cancellation and source change.
    /// </summary>
    FrontierIssuanceFailed,
    MaterializationFailed,
    EvaluationFailed,
    AuthorityMismatch,
    CancellationRequested,
    SourceChanged,
}

/// <summary>Internal production finalist frontier issue vocabulary.</summary>
internal enum SchematicProductionFinalistFrontierIssueCode
{
    /// <summary>
    /// Failures while issuing the production finalist frontier.
    /// </summary>
    InputChanged,
    GeometryProfileMismatch,
    PlannerExecutionFailed,
    CancellationRequested,
}

/// <summary>Internal materialization failures for an exact logical candidate.</summary>
internal enum SchematicProductionFinalistMaterializationIssueCode
{
    FrontierNotAuthenticOrCurrent,
    CandidateNotRetainedMember,
    RuntimeBindingInvalid,
    AssetPayloadInvalid,
    GeometryProfileMismatch,
    BuildFailed,
    ReadBackRejected,
    SourceChanged,
    CancellationRequested,
}

/// <summary>Internal evaluation failures for the authentic candidate/materialization pair.</summary>
internal enum SchematicProductionFinalistEvaluationIssueCode
{
    CandidateNotAuthenticOrCurrent,
    CancellationRequested,
    RankingIndeterminate,
    SourceChanged,
}
