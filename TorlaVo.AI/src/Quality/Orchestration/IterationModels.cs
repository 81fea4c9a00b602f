namespace TorlaVo.AI.Quality.Orchestration;

/// <summary>One thing the planner wants done: the repair action, its target (a net, region or part; empty when it has none) and why.</summary>
public sealed record RepairAgendaItem(RepairAction Action, string Target, string Rationale);

/// <summary>The planner's agenda for a round: the items to execute, in order, and the notes it only reports.</summary>
public sealed record RepairAgenda(IReadOnlyList<RepairAgendaItem> Items, IReadOnlyList<string> Notes);

/// <summary>
/// What executing one agenda item did: whether it succeeded, what it reports, and the measured
/// change of the mean overall score when the item was scored on its own (null when not measured).
/// </summary>
public sealed record RepairOutcome(RepairAgendaItem Item, bool Succeeded, string Detail, double? CounterfactualDelta);

/// <summary>
/// A specialist's finding on the design: who raised it, how severe, where, why, the repair it
/// suggests, how sure it is, and the evidence, concern and recommendation it rests on.
/// </summary>
public sealed record SpecialistFinding(
    string SpecialistId,
    string Severity,
    string Region,
    string Rationale,
    RepairAction SuggestedAction,
    double Confidence = 0,
    string? FindingKind = null,
    string? ObservedEvidence = null,
    string? InferredConcern = null,
    string? Recommendation = null,
    string? MissingContext = null,
    IReadOnlyList<string>? KnowledgeIds = null);

/// <summary>
/// Why a round was rolled back: the measured score changes, the ERC/DRC count changes, the
/// violations that got worse and the items that had been applied.
/// </summary>
public sealed record RoundDiagnosis(
    double SchematicDelta,
    double BoardDelta,
    double MeanDelta,
    int ErcErrorDelta,
    int DrcViolationDelta,
    IReadOnlyList<string> WorsenedViolations,
    IReadOnlyList<string> AppliedItems);

/// <summary>
/// One round of the quality loop: the scores before and after it, the findings, agenda and
/// outcomes, and, for a reverted round, the diagnosis of why.
/// </summary>
public sealed record IterationRound(
    int Round,
    double PreRoundSchematic,
    double PreRoundBoard,
    double SchematicOverall,
    double BoardOverall,
    IReadOnlyList<SpecialistFinding> Findings,
    RepairAgenda Agenda,
    IReadOnlyList<RepairOutcome> Outcomes,
    bool Reverted,
    RoundDiagnosis? Diagnosis = null);

/// <summary>The whole loop: every round, why it stopped and the final scores.</summary>
public sealed record IterationResult(
    IReadOnlyList<IterationRound> Rounds,
    string StopReason,
    double FinalSchematicOverall,
    double FinalBoardOverall);

/// <summary>
/// One render-ratchet round: the ranking score (judged, or the critic's when not assessed),
/// whether it was accepted (no reason recorded), the reasons that parked it, and the ERC error
/// count and page area measured.
/// </summary>
public sealed record RenderRatchetRoundResult(
    double RankingScore,
    bool Assessed,
    bool Accepted,
    IReadOnlyList<string> Reasons,
    int ErcErrors,
    long PageAreaMm2);
