using TorlaVo.Core.Design.Verification;

namespace TorlaVo.AI.Acceptance;

/// <summary>
/// One gate's verdict on one subject: whether it passed, its score against its threshold (both
/// null when the gate does not score), the finding lines, and how the gate came to run. A skipped
/// or errored gate says so in <see cref="Execution"/>, never by looking like a pass.
/// </summary>
public sealed record GateResult(
    string GateId,
    string GateVersion,
    bool Passed,
    double? Score01,
    double? NormalizedThreshold01,
    IReadOnlyList<string> Findings,
    GateExecution Execution,
    SchematicProtectedRuleExecutionCensus? ProtectedRuleCensus = null)
{
    /// <summary>The findings with their disposition, where the gate records them that way.</summary>
    public IReadOnlyList<GateFinding> StructuredFindings { get; init; } = [];
}

/// <summary>One finding of a gate with the policy that raised it, and its measured values if any.</summary>
public sealed record GateFinding(
    string FindingId,
    GateFindingDisposition Disposition,
    string Message,
    string PolicyId,
    string PolicyVersion,
    VerificationRuleSuppression? Suppression = null,
    IReadOnlyList<GateMeasurement>? Measurements = null);

/// <summary>A measured value a finding carries, e.g. ("dqa-overall", 72.4, "score").</summary>
public sealed record GateMeasurement(string Name, double Value, string Unit);
