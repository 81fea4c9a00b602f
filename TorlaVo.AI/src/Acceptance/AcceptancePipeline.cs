namespace TorlaVo.AI.Acceptance;

/// <summary>
/// Runs a subject through its gates in order and asks the spot-audit policy about the outcome.
/// The subject is accepted only when every gate passed. Once a gate has failed, later metered
/// gates are not run (no budget is spent on a subject already refused) and are recorded as
/// skipped; deterministic gates still run so the verdict carries every cheap reason. A gate that
/// throws is recorded as errored, never as passed.
/// </summary>
public sealed class AcceptancePipeline<TSubject>
{
    private readonly IReadOnlyList<IAcceptanceGate<TSubject>> _gates;
    private readonly ISpotAuditPolicy _spotAudit;

    public AcceptancePipeline(IReadOnlyList<IAcceptanceGate<TSubject>> gates, ISpotAuditPolicy spotAudit)
    {
        ArgumentNullException.ThrowIfNull(gates);
        _gates = gates.ToArray();
        _spotAudit = spotAudit ?? throw new ArgumentNullException(nameof(spotAudit));
    }

    public IReadOnlyList<IAcceptanceGate<TSubject>> Gates => _gates;

    public async Task<AcceptanceVerdict> EvaluateAsync(TSubject subject, string subjectId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(subject);
        ArgumentException.ThrowIfNullOrWhiteSpace(subjectId);
        var results = new List<GateResult>(_gates.Count);
        string? failedGate = null;
        foreach (var gate in _gates)
        {
            ct.ThrowIfCancellationRequested();
            GateResult result;
            if (failedGate is not null && gate.Cost == GateCostTier.Metered)
            {
                result = new GateResult(gate.GateId, gate.GateVersion, false, null, null,
                    [$"not run: gate '{failedGate}' failed first"], GateExecution.SkippedUpstreamFailure);
            }
            else
            {
                try
                {
                    result = await gate.EvaluateAsync(subject, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    result = new GateResult(gate.GateId, gate.GateVersion, false, null, null,
                        [$"gate errored: {ex.Message}"], GateExecution.Errored);
                }
            }

            results.Add(result);
            if (!result.Passed)
                failedGate ??= gate.GateId;
        }

        bool accepted = failedGate is null;
        var (spotCheck, mode) = _spotAudit.Decide(subjectId, accepted, results);
        return new AcceptanceVerdict(subjectId, accepted, spotCheck, mode) { Gates = results };
    }
}
