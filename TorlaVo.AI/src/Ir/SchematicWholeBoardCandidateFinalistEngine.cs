/*
 * Vocabulary for choosing a finalist among whole-board schematic candidates: authority classes,
 * per-candidate and overall selection dispositions, the named hard gates with their pass, reject
 * or indeterminate status, issue codes, and whether the runtime proved deterministic.
 */
namespace TorlaVo.AI.Ir;

internal enum SchematicFinalistAuthorityClass
{
    Production,
    Test,
    HistoricalOwnerBound,
}

internal enum SchematicFinalistCandidateDisposition
{
    Qualified,
    Rejected,
    Indeterminate,
}

internal enum SchematicFinalistHardGate
{
    InputPlanIntegrity,
    AssetContextBinding,
    ParseReadBack,
    HierarchyErc,
    SemanticConnectivity,
    SpecificationFidelity,
    ProtectedRuleCensus,
    ProtectedFindingsSuppressions,
    OccurrenceTextWire,
    AuthorityIdentity,
}

internal enum SchematicFinalistHardGateStatus
{
    Pass,
    Reject,
    Indeterminate,
}

internal enum SchematicFinalistIssueCode
{
    FrontierTruncated,
    SourceAuthorityNotProduction,
    AuthorityBindingMissing,
    SourceChanged,
    ForeignEvidence,
    DuplicateEvidence,
    MissingEvidence,
    UnexpectedEvidence,
    CandidateBindingMismatch,
    ArtifactReadBackMismatch,
    RuntimeNotDeterministic,
    OccurrenceMaterializationMissing,
    HardEvidenceIncomplete,
    HardEvidenceIndeterminate,
    RankingEvidenceMissing,
    RankingPolicyMismatch,
    RankingMetricMismatch,
    FrontierEnumerationMismatch,
    SourceEvidenceMismatch,
}

/// <summary>
/// Unknown is the first member and therefore the default, so an unset determinism value reads as
/// Unknown, not Deterministic.
/// </summary>
internal enum SchematicFinalistRuntimeDeterminism
{
    Unknown,
    Deterministic,
    NonDeterministic,
}

internal enum SchematicFinalistSelectionDisposition
{
    Selected,
    NoQualifiedCandidate,
    Indeterminate,
}
