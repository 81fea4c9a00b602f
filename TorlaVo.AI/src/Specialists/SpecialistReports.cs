namespace TorlaVo.AI.Specialists;

/// <summary>The outcome of one <c>sch specialist</c> run: its exit code and, when a session ran, its report.</summary>
public sealed class SpecialistCliResult
{
    public SpecialistCliResult(int exitCode, SpecialistSessionReport? report)
    {
        ExitCode = exitCode;
        Report = report;
    }

    public int ExitCode { get; }

    public SpecialistSessionReport? Report { get; }
}

/// <summary>
/// <c>session-report.json</c>: the specialist, the session, whether the model was the recorded
/// script (<c>offline-canned</c>) or live, every turn, and the session's token spend.
/// </summary>
public sealed record SpecialistSessionReport(
    string SpecialistId,
    string SessionId,
    string Mode,
    int TurnCount,
    IReadOnlyList<SpecialistSessionTurnReport> Turns,
    long TokensSpent,
    long TokensRemaining,
    long BudgetTokens,
    bool EndedCleanly);

/// <summary>One turn of a session report: the tools called against the tools the script expected.</summary>
public sealed record SpecialistSessionTurnReport(
    int Index,
    string User,
    IReadOnlyList<string> CalledTools,
    IReadOnlyList<string> ExpectedTools,
    IReadOnlyList<string> MissingTools,
    bool Passed,
    string Reply);

/// <summary>One recorded eval scenario: a stable id and its script.</summary>
public sealed record EvalScenario(string Id, RecordedSessionScript Script);

/// <summary><c>specialist-eval-report.json</c>: the sweep's aggregate and each scenario's score.</summary>
public sealed record SpecialistEvalReport(
    string Version,
    string SpecialistId,
    SpecialistEvalAggregate Aggregate,
    IReadOnlyList<SpecialistEvalScenarioResult> Scenarios);

/// <summary>One scenario's score in a specialist eval sweep.</summary>
public sealed record SpecialistEvalScenarioResult(
    string Id,
    int Turns,
    int ToolInvokingTurns,
    bool ProducedDesign,
    string? RecommendedTopology,
    bool AssertionsPassed,
    bool EndedCleanly,
    int NumericClaims,
    int UncitedNumericClaims,
    long TokensSpent,
    int AssumptionsSurfaced,
    int EchoOnlyCitedClaims);

/// <summary>The platform metrics of a specialist eval sweep.</summary>
public sealed record SpecialistEvalAggregate(
    int Scenarios,
    double GatePassRate,
    double AttemptsPerBlock,
    int Refusals,
    double NumericClaimsWithoutToolCallRate,
    int TotalNumericClaims,
    int UncitedNumericClaims,
    double MeanTokensPerSession,
    long TotalTokens,
    int AssumptionsSurfaced,
    int EchoOnlyCitedClaims,
    double EchoOnlyCitedRate);
