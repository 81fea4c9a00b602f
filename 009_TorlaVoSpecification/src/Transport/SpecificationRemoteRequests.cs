using TorlaVo.Core.Design.Serialization;

namespace TorlaVo.Specification.Transport;

// The edit requests a hosted specification accepts. Each edit names the draft revision it was
// prepared against and an edit key, so the server applies it once and refuses it on a stale draft;
// the payload is the same change the local SpecificationEdit applies.

/// <summary>Creates the hosted draft of a new workflow.</summary>
public sealed record SpecificationCreateRequest(string ProductName, string EditKey);

/// <summary>Rewrites one requirement statement.</summary>
public sealed record SpecificationRequirementRequest(
    SpecificationSelection Selection, string Statement, string EditKey);

/// <summary>Applies the reviewed Markdown text of the whole specification.</summary>
public sealed record SpecificationMarkdownRequest(
    DesignRevisionHash ExpectedRevision, string Text, string EditKey);

/// <summary>Answers one open question.</summary>
public sealed record SpecificationQuestionRequest(
    SpecificationSelection Selection, string Answer, string EditKey);

/// <summary>Restores requirement statements from one earlier saved version.</summary>
public sealed record SpecificationRestoreRequest(
    DesignRevisionHash ExpectedRevision, string SourceCommit, string EditKey);

/// <summary>Starts a new independent version chain from one frozen baseline.</summary>
public sealed record SpecificationVersionForkRequest(
    SpecificationBaselineIdentity Baseline, string EditKey);

/// <summary>Continues the draft from one frozen baseline.</summary>
public sealed record SpecificationContinueBaselineRequest(
    SpecificationBaselineIdentity Baseline, string? ExpectedCommit, string EditKey);

/// <summary>Copies one visible final draft of another user as a new source-labelled journey.</summary>
public sealed record SpecificationContinueTrackedDraftRequest(
    SpecificationTrackedDraftIdentity Source, string? ExpectedCommit, string EditKey);

/// <summary>Accepts the reviewed suggestions of one saved interview reply.</summary>
public sealed record SpecificationIntakeAcceptRequest(
    DesignRevisionHash ExpectedRevision,
    SpecificationIntakeCheckpointIdentity Checkpoint,
    IReadOnlyList<SpecificationReviewedSuggestion> Accepted,
    string EditKey);

/// <summary>Reopens one accepted interview proposal with the reason given.</summary>
public sealed record SpecificationIntakeReconsiderRequest(
    DesignRevisionHash ExpectedRevision, string ProposalKey, string Reason, string EditKey);

public sealed record SpecificationDesignViewsRequest(
    DesignRevisionHash ExpectedRevision, SpecificationDesignViews Views, string EditKey);

public sealed record SpecificationBoardSetupRequest(
    DesignRevisionHash ExpectedRevision, SpecificationBoardSetup Setup, string EditKey);

public sealed record SpecificationPinRequest(
    DesignRevisionHash ExpectedRevision, SpecificationPinChange Change, string EditKey);

public sealed record SpecificationPinCapabilitiesRequest(
    DesignRevisionHash ExpectedRevision, SpecificationPinCapabilities Profile, string EditKey);

public sealed record SpecificationNetRequest(
    DesignRevisionHash ExpectedRevision, SpecificationNetChange Change, string EditKey);

public sealed record SpecificationInterfaceRequest(
    DesignRevisionHash ExpectedRevision, SpecificationInterfaceChange Change, string EditKey);

public sealed record SpecificationInterfaceMappingRequest(
    DesignRevisionHash ExpectedRevision, SpecificationInterfaceMapping Mapping, string EditKey);

public sealed record SpecificationSharedSetupRequest(
    DesignRevisionHash ExpectedRevision, SpecificationSharedSetup Setup, string EditKey);

public sealed record SpecificationComponentPositionsRequest(
    DesignRevisionHash ExpectedRevision, SpecificationComponentPositions Positions, string EditKey);

public sealed record SpecificationPartRequest(
    DesignRevisionHash ExpectedRevision, SpecificationPartChange Change, string EditKey);

/// <summary>Replaces one part by an inspected replacement of the circuit plan.</summary>
public sealed record SpecificationPartReplaceRequest(
    DesignRevisionHash ExpectedRevision,
    SpecificationRunPlanIdentity Plan,
    string PartId,
    SpecificationComponentInspection Replacement,
    string EditKey);

/// <summary>Accepts the electrical intent of one answered circuit record.</summary>
public sealed record SpecificationElectricalAcceptRequest(
    DesignRevisionHash ExpectedRevision,
    SpecificationRunPlanIdentity Plan,
    SpecificationCircuitRecord Circuit,
    string EditKey);

public sealed record SpecificationDecisionRequest(
    DesignRevisionHash ExpectedRevision, SpecificationDecisionChange Change, string EditKey);

public sealed record SpecificationReviewPlanRequest(
    DesignRevisionHash ExpectedRevision, SpecificationReviewPlan Plan, string EditKey);

public sealed record SpecificationSupportingInputRequest(
    DesignRevisionHash ExpectedRevision, SpecificationSupportingInputChange Change, string EditKey);

public sealed record SpecificationCadImportRequest(
    DesignRevisionHash ExpectedRevision, IReadOnlyList<SpecificationCadFile> Files, string EditKey);

public sealed record SpecificationCadReconciliationRequest(
    DesignRevisionHash ExpectedRevision, SpecificationCadReconciliation Reconciliation, string EditKey);

public sealed record SpecificationCadTrackingRequest(
    DesignRevisionHash ExpectedRevision, SpecificationCadTracking Tracking, string EditKey);

/// <summary>Checks the tracked CAD sources against the files the user has now.</summary>
public sealed record SpecificationCadTrackingQuery(
    SpecificationCadTracking Tracking, IReadOnlyList<SpecificationCadFile> Files);

/// <summary>Prepares the tracked CAD files as they would be imported.</summary>
public sealed record SpecificationCadTrackingPreviewRequest(
    SpecificationCadTracking Tracking, IReadOnlyList<SpecificationCadFile> Files);

/// <summary>Captures one evidence input; these bodies may reach 24 MiB.</summary>
public sealed record SpecificationEvidenceRequest(
    DesignRevisionHash ExpectedRevision, SpecificationEvidenceInput Evidence, string EditKey);

public sealed record SpecificationArrangementRequest(
    DesignRevisionHash ExpectedRevision, SpecificationFlowArrangement Arrangement, string EditKey);

/// <summary>Freezes one exact saved version at its design revision hash.</summary>
public sealed record SpecificationFreezeRequest(
    string ContentCommit, DesignRevisionHash ExpectedHash, string Name);

/// <summary>Creates one frozen run plan; the operation id becomes its run id.</summary>
public sealed record SpecificationRunPlanRequest(Guid OperationId, SpecificationRunPlan Plan);

/// <summary>Downloads one exact transfer of the caller's draft at the expected saved version.</summary>
public sealed record SpecificationTransferExportRequest(Guid OperationId, string ActorId, string ExpectedCommit);

/// <summary>Asks for the run review of a resumption of one execution under the same plan.</summary>
public sealed record SpecificationResumeReviewRequest(
    SpecificationRunPlanIdentity Plan, SpecificationExecutionIdentity Execution);

/// <summary>Carries one answered circuit decision into the specification.</summary>
public sealed record SpecificationCircuitCarryRequest(
    SpecificationRunPlanIdentity Plan, SpecificationCircuitRecord Record, string EditKey);

/// <summary>Starts bounded parametric research for one selected interface.</summary>
public sealed record SpecificationCircuitExploreRequest(
    SpecificationRunPlanIdentity Plan,
    string Message,
    IReadOnlyList<SpecificationConversationMessage> History,
    SpecificationCircuitRecord? Previous);

/// <summary>Asks the server to review one circuit record against the draft; it is echoed back unchanged.</summary>
public sealed record SpecificationCircuitReviewRequest(
    SpecificationRunPlanIdentity Plan, string DraftCommit, SpecificationCircuitRecord Record);

/// <summary>Looks a replacement part up by its manufacturer part number.</summary>
public sealed record SpecificationPartLookupRequest(
    SpecificationRunPlanIdentity Plan, string PartId, string PartNumber);

/// <summary>Inspects one looked-up replacement against the part it would replace.</summary>
public sealed record SpecificationPartInspectRequest(
    SpecificationRunPlanIdentity Plan, string PartId, SpecificationCircuitFact Candidate);

/// <summary>What inspecting a replacement found: the part and the findings against the one it replaces.</summary>
public sealed record SpecificationComponentInspection(
    SpecificationCircuitFact Part, IReadOnlyList<string> Findings);

/// <summary>Saves one exported interview checkpoint.</summary>
public sealed record SpecificationIntakeRetainRequest(
    SpecificationIntakeCheckpoint Checkpoint, string SourceCommit);

/// <summary>Starts or resumes one research operation; a fresh start carries the question.</summary>
public sealed record SpecificationResearchExecuteRequest(Guid Id, SpecificationResearchStart? Start);

/// <summary>The question of a fresh research start and the earlier analysis it builds on.</summary>
public sealed record SpecificationResearchStart(
    string Message,
    IReadOnlyList<SpecificationConversationMessage> History,
    SpecificationCircuitRecord? Previous);

/// <summary>Reads the executions of one plan at one specification commit.</summary>
public sealed record SpecificationExecutionQuery(string CommitId, SpecificationRunPlanIdentity Plan);

/// <summary>Names one artifact of one execution of a plan.</summary>
public sealed record SpecificationExecutionArtifactRequest(
    SpecificationExecutionIdentity Execution, SpecificationRunPlanIdentity Plan, string Path);

/// <summary>Names one execution artifact and the approved-reference baseline to compare it with.</summary>
public sealed record SpecificationExecutionEvaluationRequest(
    SpecificationExecutionIdentity Execution,
    SpecificationRunPlanIdentity Plan,
    string Path,
    SpecificationBaselineIdentity Baseline);
