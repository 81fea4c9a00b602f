using TorlaVo.Core.Design.Contracts;
using TorlaVo.Core.Design.Artifacts;
using TorlaVo.Core.Design.Verification;

namespace TorlaVo.AI.Design.Verification;

/// <summary>One checker a stage policy requires: its id, its version and whether it must run.</summary>
public sealed record VerificationCheckerRequirement(string CheckerId, string CheckerVersion, bool IsMandatory);

/// <summary>One mismatch between a stage's trace roster and its mandatory policy.</summary>
public sealed record MandatoryStagePolicyFinding(string Stage, string Code, string? CheckerId, string Message);

/// <summary>A finding as a checker states it, before the report factory gives it its id.</summary>
public sealed record VerificationFindingDraft(
    string FindingCode,
    string FindingClass,
    string Severity,
    bool Waivable,
    string Message,
    IReadOnlyList<StableDesignId>? AffectedDesignIds = null,
    IReadOnlyList<string>? MeasurementIds = null,
    IReadOnlyList<ArtifactRef>? EvidenceArtifacts = null,
    VerificationRuleSuppression? RuleSuppression = null);

/// <summary>
/// Runs every checker of one stage policy through its registered adapter, in policy order. A
/// required checker with no adapter for its exact id and version, or whose adapter fails or
/// answers for another checker, gets an explicit indeterminate report instead of silently passing.
/// </summary>
public sealed class CompositeStageVerifier
{
    private readonly IReadOnlyList<IDesignVerificationAdapter> _adapters;

    public CompositeStageVerifier(VerificationPolicyDefinition policy, IEnumerable<IDesignVerificationAdapter> adapters)
    {
        Policy = policy ?? throw new ArgumentNullException(nameof(policy));
        ArgumentNullException.ThrowIfNull(adapters);
        _adapters = adapters.ToArray();
    }

    public VerificationPolicyDefinition Policy { get; }

    public async ValueTask<IReadOnlyList<VerificationReport>> VerifyAsync(DesignVerificationInput input, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        if (!string.Equals(input.Stage, Policy.Stage, StringComparison.Ordinal))
            throw new InvalidOperationException($"Input stage '{input.Stage}' does not match policy stage '{Policy.Stage}'.");
        var reports = new List<VerificationReport>(Policy.Checkers.Count);
        foreach (VerificationCheckerRequirement checker in Policy.Checkers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var adapter = _adapters.FirstOrDefault(candidate =>
                string.Equals(candidate.CheckerId, checker.CheckerId, StringComparison.Ordinal) &&
                string.Equals(candidate.CheckerVersion, checker.CheckerVersion, StringComparison.Ordinal));
            if (adapter is null)
            {
                if (checker.IsMandatory)
                    reports.Add(VerificationReportFactory.Indeterminate(input, Policy, checker.CheckerId, checker.CheckerVersion,
                        "checker-not-registered", $"No adapter is registered for '{checker.CheckerId}' {checker.CheckerVersion}."));
                continue;
            }

            try
            {
                VerificationReport report = await adapter.VerifyAsync(input, Policy, cancellationToken).ConfigureAwait(false);
                reports.Add(string.Equals(report.CheckerId, checker.CheckerId, StringComparison.Ordinal)
                    ? report
                    : VerificationReportFactory.Indeterminate(input, Policy, checker.CheckerId, checker.CheckerVersion,
                        "checker-identity-mismatch", $"The adapter for '{checker.CheckerId}' reported as '{report.CheckerId}'."));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                reports.Add(VerificationReportFactory.Indeterminate(input, Policy, checker.CheckerId, checker.CheckerVersion,
                    "checker-failed", $"Checker '{checker.CheckerId}' failed: {ex.Message}"));
            }
        }

        return reports;
    }
}
